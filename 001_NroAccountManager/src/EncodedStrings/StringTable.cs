// The launcher's hidden string table. Its texts are not given here: each member that the code
// calls returns its own name ("String132"), except where the code fixes the value (a JSON name
// that AppSettings writes and reads back, a licence state or error code, a URL part, a Guid
// format, a file pattern, the default licence server and its placeholder public key).
using Ixsatia.App;
using Ixsatia.Core;

namespace EncodedStrings;

/// <summary>
/// Each accessor returns the same text on every call; callers refer to an entry only by its number,
/// so the numbers are keys and must not be shifted or reused for other texts.
/// </summary>
internal static class StringTable
{
    // The default licence server.
    public static string GetString001() => AppSettings.DefaultLicenseServer;
    // The default public key: a placeholder for which no private key is kept.
    public static string GetString002() => "ZxTKocClhilTuiVgPsv/MliEhe3hoAYN68DDyb5bku8=";
    /// <summary>
    /// Entries 003 to 013 return their own member names.
    /// </summary>
    public static string GetString003() => "String003";
    /// <summary>
    /// MainForm uses this as its window title.
    /// </summary>
    public static string GetString004() => "String004";
    public static string GetString005() => "String005";
    public static string GetString006() => "String006";
    public static string GetString007() => "String007";
    public static string GetString008() => "String008";
    public static string GetString009() => "String009";
    public static string GetString010() => "String010";
    public static string GetString011() => "String011";
    public static string GetString012() => "String012";
    public static string GetString013() => "String013";
    // JSON names that AppSettings.Parse reads and Save writes.
    public static string GetString014() => nameof(AppSettings.GameExe);
    public static string GetString015() => "String015";
    public static string GetString016() => "String016";
    /// <summary>
    /// nameof keeps this JSON name equal to the property name, so renaming JavaExe in AppSettings
    /// also renames the key that Save writes, and a settings file written under the old name no
    /// longer supplies that field.
    /// </summary>
    public static string GetString017() => nameof(AppSettings.JavaExe);
    public static string GetString018() => nameof(AppSettings.Servers);
    public static string GetString019() => "String019";
    public static string GetString020() => nameof(AppSettings.Proxies);
    public static string GetString021() => "String021";
    public static string GetString022() => "String022";
    /// <summary>
    /// ProxyEnabled follows the same nameof rule as the names above it.
    /// </summary>
    public static string GetString023() => nameof(AppSettings.ProxyEnabled);
    /// <summary>
    /// MainForm passes the value stored under this name to new Uri when it builds the licence
    /// client, so it must be an absolute URI.
    /// </summary>
    public static string GetString024() => nameof(AppSettings.LicenseServerUrl);
    public static string GetString025() => nameof(AppSettings.LicensePublicKey);
    // The default licence server's host, its schemes and bare root path.
    public static string GetString026() => "license.example";
    public static string GetString027() => "https";
    public static string GetString028() => "http";
    public static string GetString029() => "/";
    // The empty part of a URL, and empty texts.
    public static string GetString030() => "";
    /// <summary>
    /// From here to 038 the entries return their own names again.
    /// </summary>
    public static string GetString031() => "String031";
    public static string GetString032() => "String032";
    public static string GetString033() => "String033";
    public static string GetString034() => "String034";
    public static string GetString035() => "String035";
    public static string GetString036() => "String036";
    public static string GetString037() => "String037";
    public static string GetString038() => "String038";
    // The game executable's extension, and the file dialog's filter for it.
    public static string GetString039() => ".exe";
    public static string GetString040() => "String040";
    public static string GetString041() => "String041";
    public static string GetString042() => "String042";
    public static string GetString043() => "String043";
    /// <summary>
    /// The numbers jump here from 043 to 087, and there are further gaps below. An absent number
    /// has no member, so code that calls it does not compile, and adding a caller means adding the
    /// entry.
    /// </summary>
    public static string GetString087() => "String087";
    public static string GetString131() => "String131";
    public static string GetString132() => "String132";
    public static string GetString133() => "String133";
    public static string GetString134() => "String134";
    public static string GetString135() => "String135";
    public static string GetString141() => "String141";
    public static string GetString142() => "String142";
    public static string GetString143() => "String143";
    public static string GetString144() => "String144";
    public static string GetString145() => "String145";
    /// <summary>
    /// MainForm's licence button uses this text.
    /// </summary>
    public static string GetString146() => "String146";
    public static string GetString147() => "String147";
    public static string GetString148() => "String148";
    public static string GetString149() => "String149";
    public static string GetString150() => "String150";
    public static string GetString151() => "String151";
    // Licence states and the client's and verifier's codes.
    public static string GetString152() => LicenseState.Grace;
    public static string GetString153() => "String153";
    public static string GetString154() => "String154";
    public static string GetString155() => "String155";
    public static string GetString156() => "String156";
    public static string GetString157() => "String157";
    public static string GetString158() => "String158";
    public static string GetString159() => "String159";
    /// <summary>
    /// Entries 160 to 162 follow the same rule for the other three states, and together with 152
    /// they cover all four LicenseState values.
    /// </summary>
    public static string GetString160() => LicenseState.NotActivated;
    public static string GetString161() => LicenseState.ServerUnavailable;
    public static string GetString162() => LicenseState.Active;
    public static string GetString163() => "String163";
    public static string GetString164() => "String164";
    public static string GetString165() => "String165";
    /// <summary>
    /// Entries 166 to 169 are plain literals that nothing in the code ties to where these codes are
    /// produced. Each must be kept character for character, including its mixed style: one is
    /// PascalCase and three use lower case with underscores.
    /// </summary>
    public static string GetString166() => "wrong_device";
    public static string GetString167() => "LicenseMissing";
    public static string GetString168() => "expired_lease";
    public static string GetString169() => "bad_signature";
    public static string GetString170() => "String170";
    public static string GetString171() => "String171";
    public static string GetString172() => "String172";
    public static string GetString173() => "String173";
    public static string GetString174() => "String174";
    public static string GetString175() => "String175";
    public static string GetString176() => "String176";
    public static string GetString196() => "String196";
    public static string GetString236() => "String236";
    public static string GetString245() => "String245";
    public static string GetString246() => "String246";
    public static string GetString247() => "String247";
    /// <summary>
    /// MainForm's proxy button uses this text.
    /// </summary>
    public static string GetString248() => "String248";
    public static string GetString249() => "String249";
    public static string GetString250() => "String250";
    public static string GetString251() => "String251";
    public static string GetString252() => "String252";
    public static string GetString253() => "String253";
    public static string GetString254() => "String254";
    public static string GetString255() => "String255";
    public static string GetString256() => "String256";
    public static string GetString257() => "String257";
    public static string GetString258() => "String258";
    public static string GetString259() => "String259";
    public static string GetString260() => "String260";
    public static string GetString261() => "String261";
    public static string GetString262() => "String262";
    public static string GetString263() => "String263";
    public static string GetString264() => "String264";
    public static string GetString265() => "String265";
    public static string GetString266() => "String266";
    public static string GetString267() => "String267";
    public static string GetString268() => "String268";
    public static string GetString269() => "String269";
    public static string GetString270() => "String270";
    public static string GetString271() => "String271";
    public static string GetString272() => "String272";
    // A GameServer property that data binding shows.
    public static string GetString273() => nameof(GameServer.Name);
    /// <summary>
    /// MainForm's game and server button uses this text.
    /// </summary>
    public static string GetString274() => "String274";
    public static string GetString275() => "String275";
    public static string GetString276() => "String276";
    public static string GetString277() => "String277";
    public static string GetString278() => "String278";
    public static string GetString279() => "String279";
    public static string GetString280() => "String280";
    public static string GetString281() => "String281";
    public static string GetString289() => "String289";
    public static string GetString290() => "String290";
    public static string GetString291() => "String291";
    // A Guid format.
    public static string GetString300() => "N";
    public static string GetString391() => "String391";
    public static string GetString392() => "String392";
    public static string GetString393() => "String393";
    public static string GetString394() => "String394";
    /// <summary>
    /// A file dialog filter is a label and a pattern joined by a bar, so "*.exe" is the pattern the
    /// dialog lists and the part before the bar is the label shown.
    /// </summary>
    public static string GetString395() => "String395|*.exe";
}
