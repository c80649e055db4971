namespace System.Collections.Generic;

/// <summary>
/// net48 has no IReadOnlySet&lt;T&gt; and no package serves it: this read-only view over a
/// HashSet stands in for it, so LicenseLease.Features keeps its type.
/// </summary>
public sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
{
    public int Count => set.Count;

    public bool Contains(T item) => set.Contains(item);

    public IEnumerator<T> GetEnumerator() => set.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();

    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
}
