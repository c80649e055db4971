/*
 * Keeps game logins in a JSON file, with each password encrypted by Windows DPAPI for the current
 * user, and starts the Unity game for one account. AccountStore loads, validates and saves the
 * list through a temporary file. Account turns its stored Secret back into a password on demand
 * and records whether that failed. LaunchConfig finds the one game executable beside the manager.
 * LegacyLogin builds a pipe-separated login payload, starts the game with a launch grant passed
 * through environment variables, and polls until the grant is consumed, the game exits or about 60
 * seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NroAccountManager
{
    /// <summary>
    /// One saved login. Only the encrypted Secret is serialized, never the plain password. A new
    /// instance gets a random 32-hex-digit Id, and Server and Mode both start at 1, the lowest
    /// values Validate accepts.
    /// </summary>
    public sealed class Account
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Base64 of the DPAPI-protected UTF-8 password, written by SetPassword; a null or empty
        /// value reads as having no password.
        /// </summary>
        public string Secret { get; set; }
        /// <summary>
        /// Validate accepts 1 to 100; Payload sends it minus one, so server 1 goes out as 0.
        /// </summary>
        public int Server { get; set; }
        /// <summary>
        /// Validate accepts 1 to 3.
        /// </summary>
        public int Mode { get; set; }

        public Account()
        {
            Id = Guid.NewGuid().ToString("N");
            Server = 1;
            Mode = 1;
        }

        /// <summary>
        /// Kept out of the JSON and refreshed by every TryGetPassword call, so it reflects the last
        /// decryption attempt; Load sets it for each account it reads.
        /// </summary>
        [ScriptIgnore]
        public bool NeedsPassword { get; private set; }

        public bool TryGetPassword(out string password)
        {
            bool ok = AccountStore.TryUnprotect(Secret, out password);
            NeedsPassword = !ok;
            return ok;
        }

        /// <summary>
        /// Throws rather than returning null, so Payload never builds a login with no password. The
        /// message asks the user to re-enter the password, because DPAPI data from another machine
        /// or Windows account cannot be opened.
        /// </summary>
        public string Password()
        {
            string value;
            if (TryGetPassword(out value))
            {
                return value;
            }
            throw new InvalidOperationException(
                "Không đọc được mật khẩu đã lưu của tài khoản " + Username
                + ". Chọn tài khoản, nhập lại mật khẩu rồi bấm Sửa. Mật khẩu có thể"
                + " được lưu trên máy hoặc tài khoản Windows khác.");
        }

        public void SetPassword(string password)
        {
            Secret = AccountStore.Protect(password);
            NeedsPassword = false;
        }
    }

    public static class AccountStore
    {
        /// <summary>
        /// Extra entropy mixed into every DPAPI call; changing it makes every saved Secret
        /// unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NroMod.IXSATIA.Accounts.v1");

        public static string Protect(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(ProtectedData.Protect(
                bytes, Entropy, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string value)
        {
            byte[] bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Returns false with password null for null or empty input, bad Base64 (FormatException)
        /// or a DPAPI failure (CryptographicException); other exceptions still propagate.
        /// </summary>
        public static bool TryUnprotect(string value, out string password)
        {
            password = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            try
            {
                password = Unprotect(value);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// A missing file gives an empty list. JSON that deserializes to null throws, and so does
        /// any account that fails Validate, so one bad entry rejects the whole file.
        /// </summary>
        public static List<Account> Load(string path)
        {
            if (!File.Exists(path))
            {
                return new List<Account>();
            }
            var serializer = new JavaScriptSerializer();
            List<Account> accounts = serializer.Deserialize<List<Account>>(
                File.ReadAllText(path, Encoding.UTF8));
            if (accounts == null)
            {
                throw new InvalidDataException("File tài khoản không hợp lệ."
                    + " Giữ bản sao lưu trước khi sửa.");
            }
            string unreadable;
            foreach (Account account in accounts)
            {
                Validate(account);
                // Called only to set NeedsPassword; the decrypted value is discarded.
                account.TryGetPassword(out unreadable);
            }
            return accounts;
        }

        /// <summary>
        /// Usernames may not contain '|' or line breaks, because Payload joins its fields with '|'.
        /// </summary>
        public static void Validate(Account account)
        {
            if (account == null || string.IsNullOrWhiteSpace(account.Username)
                || account.Username.IndexOfAny(new[] { '|', '\r', '\n' }) >= 0)
            {
                throw new InvalidDataException(
                    "Tài khoản không được trống hoặc chứa ký tự | / xuống dòng.");
            }
            if (account.Server < 1 || account.Server > 100
                || account.Mode < 1 || account.Mode > 3)
            {
                throw new InvalidDataException("Máy chủ hoặc chế độ không hợp lệ.");
            }
        }

        /// <summary>
        /// Validates every account before touching the disk, then writes UTF-8 without a BOM to a
        /// .tmp sibling and swaps it in. File.Replace keeps the previous file as .bak, while a
        /// first save just moves the temp file into place.
        /// </summary>
        public static void Save(string path, IList<Account> accounts)
        {
            foreach (Account account in accounts)
            {
                Validate(account);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            string json = new JavaScriptSerializer().Serialize(accounts);
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(temporary, path, path + ".bak");
            }
            else
            {
                File.Move(temporary, path);
            }
        }
    }

    public sealed class LaunchConfig
    {
        /// <summary>
        /// A game is a "&lt;name&gt;_Data" folder holding globalgamemanagers next to
        /// "&lt;name&gt;.exe". For example, "Game_Data" maps to "Game.exe". IXSATIA.exe is never
        /// counted, and exactly one match is required.
        /// </summary>
        public static string ResolveGame(string root)
        {
            var games = new List<string>();
            foreach (string dataFolder in Directory.GetDirectories(root, "*_Data"))
            {
                string dataName = Path.GetFileName(dataFolder);
                string executableName = dataName.Substring(0,
                    dataName.Length - "_Data".Length) + ".exe";
                string executablePath = Path.Combine(root, executableName);
                // The name comparison ignores case, so ixsatia.exe is excluded too.
                if (!executableName.Equals("IXSATIA.exe", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(executablePath)
                    && File.Exists(Path.Combine(dataFolder, "globalgamemanagers")))
                {
                    games.Add(executablePath);
                }
            }
            if (games.Count == 0)
            {
                throw new FileNotFoundException(
                    "Không tìm thấy game Unity cạnh IXSATIA. Chép đầy đủ file game và"
                    + " thư mục <tên game>_Data.");
            }
            if (games.Count > 1)
            {
                throw new InvalidDataException(
                    "Có nhiều game Unity cạnh IXSATIA. Đặt mỗi bản game và IXSATIA trong"
                    + " một thư mục riêng.");
            }
            return games[0];
        }
    }

    public static class LegacyLogin
    {
        /// <summary>
        /// Encrypts with Rijndael using a 256-bit block, CBC and PKCS7. The key comes from PBKDF2
        /// with 1000 iterations over the constant passphrase and a fresh random 32-byte salt. The
        /// output is Base64 of the salt (32 bytes), then the IV (32 bytes), then the ciphertext, so
        /// a reader must split off the first 64 bytes. Each call gives different output for the
        /// same password.
        /// </summary>
        public static string Encrypt(string password)
        {
            const string key = "YOUR_PASSPHRASE";
            byte[] salt = new byte[32];
            byte[] vector = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
                random.GetBytes(vector);
            }
            using (Rfc2898DeriveBytes derivation = new Rfc2898DeriveBytes(
                key, salt, 1000))
            using (RijndaelManaged algorithm = new RijndaelManaged())
            {
                // The 32-byte IV matches this 256-bit block size; with a smaller block size the
                // encryptor would reject it.
                algorithm.BlockSize = 256;
                algorithm.Mode = CipherMode.CBC;
                algorithm.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform encryptor = algorithm.CreateEncryptor(
                    derivation.GetBytes(32), vector))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(password);
                    byte[] encrypted = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                    return Convert.ToBase64String(salt.Concat(vector)
                        .Concat(encrypted).ToArray());
                }
            }
        }

        /// <summary>
        /// Builds index|username|encrypted password|zero-based server|mode.0. For index 2, user
        /// "abc", Server 3 and Mode 1, that is 2|abc|&lt;base64&gt;|2|1.0. It throws through
        /// Password() when the secret cannot be decrypted.
        /// </summary>
        public static string Payload(Account account, int index)
        {
            AccountStore.Validate(account);
            return index + "|" + account.Username + "|" + Encrypt(account.Password())
                + "|" + (account.Server - 1) + "|" + account.Mode + ".0";
        }

        /// <summary>
        /// Resolves the game and creates a grant from the broker. It starts the game with the
        /// grant's pipe name and this process's id in environment variables, then calls started
        /// with the new process id. It checks every 100 ms, up to 600 times, for grant.Consumed to
        /// complete, and fails early if the game exits.
        /// </summary>
        public static async Task<int> Launch(
            string root, Account account, int index, Action<int, string> started = null,
            int tab = 1)
        {
            string game = LaunchConfig.ResolveGame(root);
            LaunchGrant grant = ManagerLaunchBroker.Create(root, game, account, tab);
            Process process = null;
            // Set only after a successful handoff; only then does finally leave the grant
            // undisposed.
            bool returned = false;
            try
            {
                var info = new ProcessStartInfo(game);
                info.WorkingDirectory = root;
                info.UseShellExecute = false;
                info.EnvironmentVariables["VDONH_IXSATIA_PIPE"] = grant.PipeName;
                using (Process manager = Process.GetCurrentProcess())
                {
                    info.EnvironmentVariables["VDONH_IXSATIA_PID"] =
                        manager.Id.ToString();
                }
                process = Process.Start(info);
                if (process == null)
                {
                    throw new IOException("Không mở được game.");
                }
                grant.Bind(process);
                int processId = process.Id;
                if (started != null)
                {
                    started(processId, game);
                }
                for (int attempt = 0; attempt < 600; attempt++)
                {
                    if (grant.Consumed.IsCompleted)
                    {
                        // Awaiting the completed task rethrows any fault it holds instead of
                        // treating it as success.
                        await grant.Consumed;
                        returned = true;
                        return processId;
                    }
                    if (process.HasExited)
                    {
                        throw new IOException(
                            "Game đã thoát trước khi nhận quyền đăng nhập IXSATIA.");
                    }
                    await Task.Delay(100);
                }
                throw new IOException(
                    "Game chưa nhận quyền đăng nhập sau 60 giây. Cần dùng bản"
                    + " game mới cùng IXSATIA này.");
            }
            finally
            {
                if (!returned)
                {
                    grant.Dispose();
                }
                if (process != null)
                {
                    // Only the local Process handle is released; the game keeps running.
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts the game with --nro-offline. It refuses while the file Data/Log exists under
        /// root, treating that file as a launch request the game has not yet taken. The process
        /// handle is released at once and nothing waits for the game.
        /// </summary>
        public static void Preview(string root)
        {
            string pendingRequest = Path.Combine(root, "Data", "Log");
            if (File.Exists(pendingRequest))
            {
                throw new IOException("Đang có yêu cầu mở tài khoản. Chờ game nhận tài khoản trước khi xem offline.");
            }
            string game = LaunchConfig.ResolveGame(root);
            var info = new ProcessStartInfo(game, "--nro-offline");
            info.WorkingDirectory = root;
            info.UseShellExecute = false;
            using (Process.Start(info)) { }
        }
    }
}
