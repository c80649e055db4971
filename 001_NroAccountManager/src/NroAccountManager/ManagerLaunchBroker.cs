/*
 * Builds a launch grant for an account. It validates the account, picks its server from the
 * current catalog for the tab, fills an `IxsatiaLaunchProfile` and wraps it in a `LaunchGrant`,
 * whose listener starts at once. Every grant is kept in a static, lock-guarded list so that `Stop`
 * can dispose all of them together.
 */
using System;
using System.Collections.Generic;
using NroProtocol;

namespace NroAccountManager
{
    internal static class ManagerLaunchBroker
    {
        private static readonly object sync = new object();
        private static readonly List<LaunchGrant> grants = new List<LaunchGrant>();

        internal static LaunchGrant Create(string root, string game, Account account, int tab)
        {
            AccountStore.Validate(account);
            string[] servers = ServerCatalog.Current(root, tab);
            // `account.Server` is 1-based: server 1 maps to `servers[0]`. Only the upper bound is
            // checked here.
            if (account.Server > servers.Length) throw new InvalidOperationException("Máy chủ tài khoản không còn trong danh sách IXSATIA.");
            string[] parts = servers[account.Server - 1].Split(':');
            int port;
            if (parts.Length < 3 || !int.TryParse(parts[2], out port)) throw new System.IO.InvalidDataException("Máy chủ IXSATIA không hợp lệ.");

            IxsatiaLaunchProfile profile = new IxsatiaLaunchProfile
            {
                Tab = tab,
                Account = account.Username,
                PasswordCipher = LegacyLogin.Encrypt(account.Password()),
                ServerIndex = account.Server - 1,
                Mode = account.Mode,
                Host = parts[1],
                Port = port,
                ServerList = string.Join(",", servers) + ",0,0"
            };
            LaunchGrant grant = new LaunchGrant(game, profile);
            lock (sync) grants.Add(grant);
            return grant;
        }

        internal static void Stop()
        {
            // Grants leave the list only here.
            lock (sync) { foreach (LaunchGrant grant in grants) grant.Dispose(); grants.Clear(); }
        }
    }
}
