/*
 * Grants exclusive, non-reentrant claims on Guid ids: Acquire records the id under a lock and
 * returns a handle whose first Dispose removes it, so that id can be acquired again.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixsatia.Core;

public sealed class SessionRegistry
{
    private readonly HashSet<Guid> _active = new();
    private readonly object _gate = new();

    public IDisposable Acquire(Guid id)
    {
        lock (_gate)
        {
            // 同 id 重入 Acquire 必须抛错（防止死锁）
            if (!_active.Add(id))
            {
                throw new InvalidOperationException("Session is already in use.");
            }

            // The callback captures the id, which stays claimed until this handle is disposed; a
            // later Acquire for it throws.
            return new Releaser(() => Release(id));
        }
    }

    private void Release(Guid id)
    {
        lock (_gate)
        {
            _active.Remove(id);
        }
    }

    private sealed class Releaser : IDisposable
    {
        private Action? _release;

        public Releaser(Action release)
        {
            _release = release;
        }

        // 释放句柄只会被 Interlocked.Exchange 取走一次（幂等）
        public void Dispose()
        {
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}
