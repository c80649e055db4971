/*
 * Carries the launch parameters from the manager to the game as a versioned binary blob. `Encode`
 * validates the fields and then writes version 1 followed by each field in a fixed order.
 * `BinaryWriter` stores ints as 4 bytes and strings as length-prefixed UTF-8. `Decode` reads the
 * same order back, rejects oversized input or trailing bytes, and validates the result. `Matches`
 * compares the profile with connection parameters, treating "localhost" and "::1" as 127.0.0.1.
 */
using System;
using System.IO;
using System.Text;

namespace NroProtocol
{
    public sealed class IxsatiaLaunchProfile
    {
        public string Id, Account, PasswordCipher, Host, ServerList;
        public int Tab, ServerIndex, Mode, Port;

        public byte[] Encode()
        {
            // Validating first means an invalid profile is never serialised.
            Validate();
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8))
            {
                // Format version tag. `Decode` rejects any value other than 1.
                writer.Write(1);
                writer.Write(Id);
                writer.Write(Tab);
                writer.Write(Account);
                writer.Write(PasswordCipher);
                writer.Write(ServerIndex);
                writer.Write(Mode);
                writer.Write(Host);
                writer.Write(Port);
                writer.Write(ServerList);
                writer.Flush();
                return output.ToArray();
            }
        }

        public static IxsatiaLaunchProfile Decode(byte[] bytes)
        {
            // Input larger than 32768 bytes is refused before any parsing.
            if (bytes == null || bytes.Length > 32768) throw new InvalidDataException("Invalid launch profile length.");
            using (MemoryStream input = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
            {
                if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported launch profile.");
                IxsatiaLaunchProfile profile = new IxsatiaLaunchProfile
                {
                    Id = reader.ReadString(),
                    Tab = reader.ReadInt32(),
                    Account = reader.ReadString(),
                    PasswordCipher = reader.ReadString(),
                    ServerIndex = reader.ReadInt32(),
                    Mode = reader.ReadInt32(),
                    Host = reader.ReadString(),
                    Port = reader.ReadInt32(),
                    ServerList = reader.ReadString()
                };
                // A short input already throws `EndOfStreamException` from `BinaryReader`. This
                // check rejects extra bytes after the last field.
                if (input.Position != input.Length) throw new InvalidDataException("Unexpected launch bytes.");
                profile.Validate();
                return profile;
            }
        }

        /// <summary>
        /// Throws `InvalidDataException` on the first failed bound. Text limits are 128 chars for
        /// `Id`, 256 for `Account`, 16384 for `PasswordCipher`, 255 for `Host` and 24576 for
        /// `ServerList`.
        /// </summary>
        public void Validate()
        {
            // ServerIndex ≤ 99 matches the 100-server limit in IxsatiaGameServers.Parse.
            if (string.IsNullOrEmpty(Id) || Id.Length > 128 ||
                Tab < 1 || Tab > 2 ||
                string.IsNullOrWhiteSpace(Account) || Account.Length > 256 ||
                string.IsNullOrEmpty(PasswordCipher) || PasswordCipher.Length > 16384 ||
                ServerIndex < 0 || ServerIndex > 99 ||
                Mode < 1 || Mode > 3 ||
                string.IsNullOrWhiteSpace(Host) || Host.Length > 255 ||
                Port < 1 || Port > 32767 ||
                string.IsNullOrEmpty(ServerList) || ServerList.Length > 24576 ||
                !ServerList.EndsWith(",0,0", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid launch profile.");
        }

        /// <summary>
        /// `Account` is compared case-sensitively and the host case-insensitively after
        /// normalisation. `Id`, `Mode`, `PasswordCipher` and `ServerList` are not compared.
        /// </summary>
        public bool Matches(int tab, string account, int serverIndex, string host, int port)
        {
            return Tab == tab && string.Equals(Account, account, StringComparison.Ordinal) &&
                ServerIndex == serverIndex && Port == port &&
                string.Equals(NormalizeHost(Host), NormalizeHost(host), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeHost(string host)
        {
            host = (host ?? "").Trim();
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "::1" ? "127.0.0.1" : host;
        }
    }
}
