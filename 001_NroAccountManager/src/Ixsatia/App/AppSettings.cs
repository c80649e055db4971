/*
 * Holds the launcher's settings as an immutable record. Load reads the saved JSON file through
 * Parse when one exists; otherwise it builds defaults by searching upward from the application
 * folder for the game client. Parse checks the required fields and proxies, fills in missing
 * default servers through CompleteServers, and resolves the licence server and key from the file,
 * environment variables or built-in strings. Changes are made by copying with WithExecutable and
 * kept with Save, which writes into the per-user data directory through a temporary file. GameRoot
 * decides which folder counts as the game root for Java resolution and launch paths.
 */
using EncodedStrings;
using Ixsatia.Core;
using System.Text.Json;

namespace Ixsatia.App;

internal sealed record AppSettings(
    string GameExe,
    string JavaExe,
    List<GameServer> Servers)
{
    public const string LicenseSalt = "LICENSE_SALT_PLACEHOLDER";
    public const string DefaultLicenseServer = "https://license.example";

    public string LicenseServerUrl { get; init; } = StringTable.GetString001();
    public string LicensePublicKey { get; init; } = StringTable.GetString002();
    public bool ProxyEnabled
    {
        // True exactly when Proxies has entries; the init accessor discards any value assigned, so
        // setting ProxyEnabled in an initializer does not change it.
        get => Proxies.Count > 0;
        init { }
    }
    public List<SocksProxy> Proxies { get; init; } = [];

    /// <summary>
    /// Per-user folder under the local application data folder; Save creates it when it does not
    /// exist yet.
    /// </summary>
    public static string DataDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString003(), StringTable.GetString004());

    public static string FilePath => Path.Combine(DataDirectory, StringTable.GetString005());

    public static AppSettings Load()
    {
        // A saved file wins outright, and a malformed one makes Parse throw instead of falling
        // back to defaults.
        if (File.Exists(FilePath)) return Parse(File.ReadAllText(FilePath));
        var root = AppContext.BaseDirectory;
        // Walks from the application folder up to the drive root and stops at the first directory
        // holding the client file; when none has it, root stays the application folder.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, StringTable.GetString006()))) { root = d.FullName; break; }
        var checkout = Path.Combine(root, StringTable.GetString007(), StringTable.GetString008());
        var licenseServerUrl = Environment.GetEnvironmentVariable(StringTable.GetString013());
        var override_ = Environment.GetEnvironmentVariable(StringTable.GetString009());
        // The checkout path is used only when that file exists; otherwise the client file under
        // root is used even if it is missing. A blank public-key variable falls back to the
        // built-in key.
        return new AppSettings(
            File.Exists(checkout) ? checkout : Path.Combine(root, StringTable.GetString006()),
            Path.Combine(root, StringTable.GetString010(), StringTable.GetString011(), StringTable.GetString012()),
            DefaultServers())
        { LicenseServerUrl = ResolveLicenseServer(licenseServerUrl),
          LicensePublicKey = string.IsNullOrWhiteSpace(override_) ? StringTable.GetString002() : override_ };
    }

    public static AppSettings Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Returns null when the property is absent or is not a JSON string, so a number or a null
        // value counts as missing.
        string? Str(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var legacyPath = Str(StringTable.GetString015());
        var otherPath = Str(StringTable.GetString016());
        // Example: with no primary entry, a legacy path whose file is gone and another path that
        // exists, the other path is chosen; when neither file exists, the legacy value is kept if
        // present.
        var exe = Str(StringTable.GetString014())
            ?? (File.Exists(legacyPath) ? legacyPath : File.Exists(otherPath) ? otherPath : legacyPath ?? otherPath);
        var java = Str(StringTable.GetString017());
        // The executable, the Java path and the servers array are all required; any blank or
        // missing one rejects the whole file.
        if (string.IsNullOrWhiteSpace(exe) || string.IsNullOrWhiteSpace(java) || !root.TryGetProperty(StringTable.GetString018(), out var servers))
            throw new InvalidDataException(StringTable.GetString019());
        var proxies = root.TryGetProperty(StringTable.GetString020(), out var proxiesElement)
            ? JsonSerializer.Deserialize<List<SocksProxy>>(proxiesElement) ?? []
            : [];
        // More than 200 proxies are rejected before validation; Validate runs on each entry, so
        // one bad proxy fails the load.
        if (proxies.Count > 200) throw new InvalidDataException(StringTable.GetString021());
        foreach (var proxy in proxies) proxy.Validate();
        // The licence URL comes from the file, then the environment, then the default, and
        // ResolveLicenseServer may still replace it. A blank key in the file falls to the
        // environment variable and then to the built-in key.
        return new AppSettings(
            exe,
            java,
            CompleteServers(JsonSerializer.Deserialize<List<GameServer>>(servers) ?? throw new InvalidDataException(StringTable.GetString022())))
        { ProxyEnabled = root.TryGetProperty(StringTable.GetString023(), out var enabled) && enabled.ValueKind == JsonValueKind.True,
          Proxies = proxies,
          LicenseServerUrl = ResolveLicenseServer(Str(StringTable.GetString024()) ?? Environment.GetEnvironmentVariable(StringTable.GetString013())),
          LicensePublicKey = !string.IsNullOrWhiteSpace(Str(StringTable.GetString025()))
            ? Str(StringTable.GetString025())!
            : Environment.GetEnvironmentVariable(StringTable.GetString009()) ?? StringTable.GetString002() };
    }

    /// <summary>Uses the default licence server for an empty value and for the bare root URL of one known host;
    /// any other endpoint is kept as given.</summary>
    private static string ResolveLicenseServer(string? value) =>
        string.IsNullOrWhiteSpace(value) ? StringTable.GetString001()
        : Uri.TryCreate(value, UriKind.Absolute, out var uri)
          && uri.Host.Equals(StringTable.GetString026(), StringComparison.OrdinalIgnoreCase)
          && (uri.Scheme == StringTable.GetString027() || uri.Scheme == StringTable.GetString028())
          && uri.IsDefaultPort && uri.AbsolutePath == StringTable.GetString029() && uri.Query == StringTable.GetString030()
          && uri.Fragment == StringTable.GetString030() && uri.UserInfo == StringTable.GetString030() ? StringTable.GetString001() : value;

    /// <summary>
    /// Builds a fresh list on every call, so CompleteServers can append these entries without
    /// sharing them between settings instances.
    /// </summary>
    private static List<GameServer> DefaultServers() => [
        new(StringTable.GetString031(), StringTable.GetString032(), StringTable.GetString033(), 7502, 7503),
        new(StringTable.GetString034(), StringTable.GetString035(), StringTable.GetString036(), 7502, 7503)
    ];

    /// <summary>Adds each default server that no configured entry matches by id or by host and ports,
    /// without discarding any configured endpoint.</summary>
    private static List<GameServer> CompleteServers(List<GameServer> configured)
    {
        // Changes the passed list in place and returns it. Example: if a configured entry has the
        // first default's id, only the second default is appended; the host comparison ignores
        // case.
        foreach (var server in DefaultServers())
            if (!configured.Any(candidate => candidate.Id == server.Id
                || (candidate.Host.Equals(server.Host, StringComparison.OrdinalIgnoreCase)
                    && candidate.TcpPort == server.TcpPort && candidate.UdpPort == server.UdpPort)))
                configured.Add(server);
        return configured;
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        // The file is written to a temporary path and then moved over the target, so an
        // interrupted write leaves the previous settings file intact.
        var temp = FilePath + StringTable.GetString037();
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Java is looked up relative to the application folder, the configured path and the folder
    /// that GameRoot picks for the current executable.
    /// </summary>
    public string ResolveJava() => LoginRuntime.ResolveJava(AppContext.BaseDirectory, JavaExe, GameRoot(GameExe));

    // A sibling client folder becomes the root unless the selected file is the main client.
    private static string GameRoot(string exe)
    {
        var directory = Path.GetDirectoryName(exe)!;
        // Example: selecting the main client file returns its own folder. Any other file returns
        // the sibling subfolder when that subfolder exists, and always returns it when the file
        // name matches the checkout file name.
        return !Path.GetFileName(exe).Equals(StringTable.GetString006(), StringComparison.OrdinalIgnoreCase)
               && (Directory.Exists(Path.Combine(directory, StringTable.GetString038()))
                   || Path.GetFileName(exe).Equals(StringTable.GetString008(), StringComparison.OrdinalIgnoreCase))
            ? Path.Combine(directory, StringTable.GetString038()) : directory;
    }

    public AppSettings WithExecutable(string path)
    {
        // Surrounding whitespace is trimmed and the path made absolute; a wrong extension or a
        // missing file throws IOException before anything changes.
        var exe = Path.GetFullPath(path.Trim());
        if (!exe.EndsWith(StringTable.GetString039(), StringComparison.OrdinalIgnoreCase) || !File.Exists(exe))
            throw new IOException(StringTable.GetString040());
        var java = LoginRuntime.ResolveJava(AppContext.BaseDirectory, JavaExe, GameRoot(exe));
        // An empty Java result keeps the current JavaExe. The original record is untouched, so the
        // caller must Save the returned copy to keep it.
        return this with { GameExe = exe, JavaExe = string.IsNullOrEmpty(java) ? JavaExe : java };
    }

    public LaunchSpec Launch(GameAccount account)
    {
        var exe = Path.GetFullPath(GameExe);
        var root = GameRoot(exe);
        // The candidate list puts the executable first and drops duplicates ignoring case, so when
        // the executable is the root's client file it appears only once.
        return new LaunchSpec(
            exe,
            [.. new[] { exe, Path.Combine(root, StringTable.GetString006()), Path.Combine(root, StringTable.GetString010(), StringTable.GetString011(), StringTable.GetString041()) }.Distinct(StringComparer.OrdinalIgnoreCase)], [],
            Path.Combine(AppContext.BaseDirectory, StringTable.GetString042(), StringTable.GetString043()));
    }
}
