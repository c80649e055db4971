/*
 * Supplies game server endpoints as "name:host:port:language" strings and stores one custom
 * endpoint in the Data folder. Official builds seven numbered universes plus two fixed entries,
 * and All appends the non-empty built-in entries.
 */
using System;
using System.IO;
using System.Linq;

namespace NroAccountManager;

public static class ServerCatalog
{
    /// <summary>
    /// All drops the empty entry.
    /// </summary>
    static readonly string[] Private =
    {
        "NRO:203.0.113.10:14445:0",
        "7NRO:203.0.113.11:14445:0",
        "Blue 01:203.0.113.12:14445:0",
        "NROLOVE LOCAL:local.server-a.example:14445:0",
        "Nro SUPER:203.0.113.13:14445:0",
        "Vũ Trụ Kakarot:203.0.113.14:14445:0",
        "Rose:203.0.113.15:14445:0",
        "NROFun:203.0.113.16:14445:0",
        "Hero 1:203.0.113.17:14445:0",
        "Mix:server.server-b.example:14445:0",
        "",
        "IP:203.0.113.18:14445:0",
        "Lord:sv1.server-c.example:14445:0",
        "Ký Ức:203.0.113.19:14445:0",
        "FA:portal.server-d.example:14445:0"
    };

    public static string[] Official() => Enumerable.Range(1, 7)
        .Select(n => $"Vũ trụ {n}:dragon{n}.teamobi.com:14445:0")
        .Concat(new[]
        {
            "Võ đài liên vũ trụ:dragonwar.teamobi.com:20000:0",
            "Universe 1:dragon.indonaga.com:14445:1"
        })
        .ToArray();

    public static string[] All() => Official()
        .Concat(Private.Where(s => s.Length > 0))
        .ToArray();

    /// <summary>
    /// root is not used; the list comes from NroProtocol.IxsatiaGameServers for the given tab.
    /// </summary>
    public static string[] Current(string root, int tab = 1)
    {
        return NroProtocol.IxsatiaGameServers.ForTab(tab);
    }

    static string Read(string root, string name)
    {
        var path = Path.Combine(root, "Data", name);
        // A missing file reads as an empty string.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }

    public static string Name(string endpoint)
    {
        // Returns the text before the first colon; an endpoint with no colon comes back whole.
        return endpoint.Split(':')[0];
    }

    public static void SaveCustom(string root, string endpoint, int version)
    {
        var parts = endpoint.Trim().Split(':');
        // Needs exactly four parts, so a colon in the name fails. '|', ',' and line breaks are
        // refused because they separate fields in the saved line. Port must be 1–65535, language
        // 0–2 and version 100–9999.
        if (parts.Length != 4 || parts[0].Length == 0 || parts[1].Length == 0 ||
            parts.Any(p => p.IndexOfAny(new[] { '|', ',', '\r', '\n' }) >= 0) ||
            !int.TryParse(parts[2], out var port) || port < 1 || port > 65535 ||
            !int.TryParse(parts[3], out var language) || language < 0 || language > 2 ||
            version < 100 || version > 9999)
        {
            throw new InvalidDataException("IP cần có dạng Tên:host:port:ngôn_ngữ, ví dụ Vũ trụ 1:dragon1.teamobi.com:14445:0. Version là số như 240.");
        }
        Directory.CreateDirectory(Path.Combine(root, "Data"));
        // For example, "Vũ trụ 1:dragon1.teamobi.com:14445:0" with version 240 is written as that
        // endpoint followed by ",0,0|240".
        File.WriteAllText(Path.Combine(root, "Data", "ServerAdd"), $"{endpoint.Trim()},0,0|{version}");
        File.WriteAllText(Path.Combine(root, "Data", "Server"), "10");
    }
}
