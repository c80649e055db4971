using System.Text.Json.Serialization;

namespace Ixsatia.Core;

/// <summary>
/// One SOCKS proxy as the user enters it. Identity names it in lease files and counts, without
/// the password.
/// </summary>
public sealed record SocksProxy(string Host, int Port, string Username, string Password)
{
    [JsonIgnore]
    public string Identity => $"{Host}:{Port}:{Username}";

    /// <summary>
    /// SOCKS5 carries a user name and a password of at most 255 bytes each, and needs both or
    /// neither.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host) || Host.Length > 255 || Host.Any(c => char.IsWhiteSpace(c) || c == ':'))
            throw new ArgumentException("Proxy host is missing or invalid.");
        if (Port < 1 || Port > 65535) throw new ArgumentException("Proxy port must be 1 to 65535.");
        if ((Username ?? "").Length > 255 || (Password ?? "").Length > 255)
            throw new ArgumentException("Proxy user name and password are at most 255 characters.");
        if (string.IsNullOrEmpty(Username) != string.IsNullOrEmpty(Password))
            throw new ArgumentException("Proxy user name and password go together.");
    }
}
