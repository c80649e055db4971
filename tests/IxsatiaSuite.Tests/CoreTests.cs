/*
 * Unit tests for the non-UI core: proxy leases kept as files in a folder, SOCKS proxy checks, the
 * hang watchdog and restart policy, the session registry, window tiling, matching a process to a
 * launch, and choosing a Java runtime. Each test builds its own objects, and where files are
 * involved it gets a fresh folder from Ui.TempRoot, so the only shared state is the two static
 * proxies. Timing tests pass explicit timestamps instead of waiting, so each threshold is checked
 * at its exact edge, one second or one tick on either side.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Ixsatia.Core;
using Xunit;

namespace IxsatiaSuite.Tests
{
    public sealed class CoreTests
    {
        /// <summary>
        /// These two fixed proxies are shared by the proxy tests; they differ in host and
        /// credentials but both use port 1080.
        /// </summary>
        static readonly SocksProxy First = new SocksProxy("127.0.0.1", 1080, "user", "secret");
        static readonly SocksProxy Second = new SocksProxy("127.0.0.2", 1080, "", "");

        [Fact]
        public void ProxyPoolReservesSixAProxyThenTheNext()
        {
            string folder = Ui.TempRoot();
            ProxyPool pool = new ProxyPool(folder);
            Guid account = Guid.NewGuid();
            // This makes seven reservations for one account against the same ordered list; the
            // test expects the first six on First and the seventh moved to Second, so six leases
            // per proxy is the cap.
            ProxyAllocation[] reserved = Enumerable.Range(0, 7).Select(_ => pool.Reserve(account, new[] { First, Second })).ToArray();
            Assert.All(reserved.Take(6), allocation => Assert.Equal(First, allocation.Proxy));
            Assert.Equal(Second, reserved[6].Proxy);
            // A second pool on the same folder sees the six leases on disk and returns null when
            // First is the only choice, so the cap is enforced through the folder and not only in
            // one pool's memory.
            Assert.Null(new ProxyPool(folder).Reserve(account, new[] { First }));
            // Counts is read with an upper-cased identity here and the plain identity below, so
            // its keys must match regardless of case.
            Assert.Equal(6, pool.Counts()[First.Identity.ToUpperInvariant()]);
            // Disposing one allocation releases its lease and drops First's count from 6 to 5.
            reserved[0].Dispose();
            Assert.Equal(5, pool.Counts()[First.Identity]);
            // Six leases remain after the dispose (five on First, one on Second), one file per
            // lease, so the folder holds 6 files, which this assertion writes as 6 + 1 = 7
            // reservations.
            Assert.Equal(7, Directory.GetFiles(folder).Length + 1);
        }

        [Fact]
        public void ProxyPoolDropsStaleLeasesAndKeepsPendingOnes()
        {
            string folder = Ui.TempRoot();
            // This lease's process id 999999 is assumed not to be running, and its pending
            // deadline of 0 ticks is long past, so the pool should count it as stale.
            File.WriteAllText(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".lease"),
                "{\"allocationId\":\"" + Guid.NewGuid() + "\",\"accountId\":\"" + Guid.NewGuid() + "\",\"proxyIdentity\":\"a:1:\",\"processId\":999999,\"processStartTime\":5,\"pendingUntilUtcTicks\":0}");
            // This lease has the same dead process but stays pending for another minute, so a scan
            // must keep it.
            File.WriteAllText(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".lease"),
                "{\"allocationId\":\"" + Guid.NewGuid() + "\",\"accountId\":\"" + Guid.NewGuid() + "\",\"proxyIdentity\":\"b:1:\",\"processId\":999999,\"processStartTime\":5,\"pendingUntilUtcTicks\":" + DateTime.UtcNow.AddMinutes(1).Ticks + "}");
            // An unparseable lease file should be removed rather than stop the scan.
            File.WriteAllText(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".lease"), "{broken");
            // Only the pending b:1: lease is reported, and the single file left shows that stale
            // and broken files are deleted, not just skipped.
            Assert.Equal("b:1:", new ProxyPool(folder).Usages().Single().ProxyIdentity);
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void AssignmentForProcessMatchesOnlyAdoptedLeases()
        {
            ProxyPool pool = new ProxyPool(Ui.TempRoot());
            Guid account = Guid.NewGuid();
            using (Process me = Process.GetCurrentProcess())
            {
                // The process start time, in UTC ticks, is the second half of the key that a lease
                // is matched on, after the process id.
                long ticks = me.StartTime.ToUniversalTime().Ticks;
                ProxyAllocation allocation = pool.Reserve(account, new[] { First });
                // Before Adopt the lease names no process, so a reserved lease alone never
                // matches.
                Assert.Null(pool.AssignmentForProcess(me.Id, ticks));
                allocation.Adopt(me);
                Assert.Equal(account, pool.AssignmentForProcess(me.Id, ticks).AccountId);
                // The same start time given as Unix milliseconds must also match, so the lookup
                // accepts either unit.
                Assert.NotNull(pool.AssignmentForProcess(me.Id, new DateTimeOffset(new DateTime(ticks, DateTimeKind.Utc)).ToUnixTimeMilliseconds()));
                // One tick off fails, so the ticks form is compared exactly.
                Assert.Null(pool.AssignmentForProcess(me.Id, ticks + 1));
            }
        }

        /// <summary>
        /// Each row breaks one rule that Validate must enforce: an empty host, a host containing a
        /// space, a port of 0 or 65536 (outside 1 to 65535), or a username without a password.
        /// </summary>
        [Theory]
        [InlineData("", 1080, "", "")]
        [InlineData("a b", 1080, "", "")]
        [InlineData("host", 0, "", "")]
        [InlineData("host", 65536, "", "")]
        [InlineData("host", 1080, "user", "")]
        public void ProxyChecksRefuse(string host, int port, string user, string password)
        {
            Assert.Throws<ArgumentException>(() => new SocksProxy(host, port, user, password).Validate());
        }

        [Fact]
        public void WatchdogStates()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            GameHangWatchdog watchdog = new GameHangWatchdog();
            // A new watchdog reports Suppressed until SetSessionState arms it.
            Assert.Equal(GameWatchdogState.Suppressed, watchdog.Evaluate(now).State);
            watchdog.SetSessionState(true, true, false, false);
            // With this set of session flags the watchdog is armed, but with no heartbeat yet it
            // can only report Unknown.
            Assert.Equal(GameWatchdogState.Unknown, watchdog.Evaluate(now).State);
            watchdog.ObserveHeartbeat(now);
            // Four seconds of silence after a heartbeat is still Healthy and five is Suspect, so
            // the Suspect threshold is 5 s and inclusive.
            Assert.Equal(GameWatchdogState.Healthy, watchdog.Evaluate(now.AddSeconds(4)).State);
            Assert.Equal(GameWatchdogState.Suspect, watchdog.Evaluate(now.AddSeconds(5)).State);
            Assert.False(watchdog.Evaluate(now.AddSeconds(5)).RestartRecommended);
            // At 20 s, Silence reports the exact gap, the state becomes Frozen and a restart is
            // recommended; Suspect at 5 s does not recommend one.
            Assert.Equal(TimeSpan.FromSeconds(20), watchdog.Evaluate(now.AddSeconds(20)).Silence);
            Assert.Equal(GameWatchdogState.Frozen, watchdog.Evaluate(now.AddSeconds(20)).State);
            Assert.True(watchdog.Evaluate(now.AddSeconds(20)).RestartRecommended);
            // ResetAfterRestart clears the last heartbeat, so even 20 s later the state is Unknown
            // rather than Frozen.
            watchdog.ResetAfterRestart(now);
            Assert.Equal(GameWatchdogState.Unknown, watchdog.Evaluate(now.AddSeconds(20)).State);
            // Setting the third session flag suppresses evaluation again, even with a heartbeat on
            // record.
            watchdog.SetSessionState(true, true, true, false);
            Assert.Equal(GameWatchdogState.Suppressed, watchdog.Evaluate(now).State);
        }

        [Fact]
        public void RestartPolicyLimitsAttemptsUntilStable()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            GameRestartPolicy policy = new GameRestartPolicy();
            int attempt;
            // Two attempts may begin at the same instant.
            Assert.True(policy.TryBegin(now, out attempt));
            Assert.True(policy.TryBegin(now, out attempt));
            // The second attempt waits 5 s, while the first attempt after a reset waits 1 s below,
            // so the delay grows with the attempt number.
            Assert.Equal(TimeSpan.FromSeconds(5), policy.DelayFor(attempt));
            // A third attempt is refused, and attempt reports the count of 2 already used.
            Assert.False(policy.TryBegin(now, out attempt));
            Assert.Equal(2, attempt);
            // After 59 s of health the count stays at 2; a full minute resets it.
            policy.MarkHealthy(now.AddSeconds(59));
            Assert.Equal(2, policy.Attempts);
            policy.MarkHealthy(now.AddMinutes(1));
            Assert.True(policy.TryBegin(now, out attempt));
            Assert.Equal(TimeSpan.FromSeconds(1), policy.DelayFor(attempt));
            // Cancel blocks further attempts even though the count was just reset.
            policy.Cancel();
            Assert.False(policy.TryBegin(now, out attempt));
        }

        [Fact]
        public void SessionRegistryHoldsAnIdOnce()
        {
            SessionRegistry registry = new SessionRegistry();
            Guid id = Guid.NewGuid();
            // Acquire returns a handle, and a second Acquire of the same id while the first is
            // held throws.
            IDisposable first = registry.Acquire(id);
            Assert.Throws<InvalidOperationException>(() => registry.Acquire(id));
            first.Dispose();
            IDisposable second = registry.Acquire(id);
            // Disposing the first handle again must not free the id now held by the second handle,
            // so each handle releases only its own hold.
            first.Dispose();
            Assert.Throws<InvalidOperationException>(() => registry.Acquire(id));
            second.Dispose();
        }

        [Fact]
        public void TileLayoutFitsTheWorkingArea()
        {
            // Seven windows in 3 columns need 3 rows; the tiles divide the area exactly, 3 × 636 +
            // 2 × 6 = 1920 across and 3 × 356 + 2 × 6 = 1080 down, with 6 px gaps.
            var tiles = WindowTileLayout.Calculate(new Rectangle(0, 0, 1920, 1080), 7, 3, new Size(1024, 600));
            // Tiles fill row by row: index 5 is column 2 of row 1, and index 6 starts row 2 at x
            // 0.
            Assert.Equal(new Rectangle(2 * (636 + 6), 356 + 6, 636, 356), tiles[5]);
            Assert.Equal(new Rectangle(0, 2 * (356 + 6), 636, 356), tiles[6]);
            // Zero windows give an empty layout rather than an error.
            Assert.Empty(WindowTileLayout.Calculate(new Rectangle(0, 0, 1920, 1080), 0, 3, new Size(1, 1)));
            // Failures are reported as fixed codes in the exception message: a 320 × 240 area
            // split 4 × 4 is TileTooSmall.
            Assert.Equal("TileTooSmall", Assert.Throws<ArgumentException>(() => WindowTileLayout.Calculate(new Rectangle(0, 0, 320, 240), 4, 4, new Size(800, 600))).Message);
            // A single tile in a 159-pixel-wide area is refused with the separate
            // TileSourceInvalid code.
            Assert.Equal("TileSourceInvalid", Assert.Throws<ArgumentException>(() => WindowTileLayout.Calculate(new Rectangle(0, 0, 159, 240), 1, 1, new Size(800, 600))).Message);
        }

        [Fact]
        public void OwnedProcessMatchesPathAndStartWindow()
        {
            DateTimeOffset launch = DateTimeOffset.UtcNow;
            string game = Path.Combine(Ui.TempRoot(), "Game.exe");
            // A process started one second before the launch still counts as owned, so the
            // matching window reaches slightly back in time.
            Assert.True(OwnedProcess.Matches(game, game, launch.AddSeconds(-1), launch));
            // The path must match exactly; one extra character fails.
            Assert.False(OwnedProcess.Matches(game, game + "x", launch, launch));
            // Three seconds before the launch is outside the window, so the backward tolerance
            // lies between 1 and 3 s.
            Assert.False(OwnedProcess.Matches(game, game, launch.AddSeconds(-3), launch));
            // A start about 5 s after the launch also fails, so the window has an upper bound too.
            Assert.False(OwnedProcess.Matches(game, game, DateTimeOffset.UtcNow.AddSeconds(5), launch));
        }

        [Fact]
        public void LoginRuntimePrefersTheBundledJava()
        {
            string app = Ui.TempRoot(), game = Ui.TempRoot();
            string configured = Path.Combine(game, "java.exe");
            // When neither the configured nor a bundled java.exe exists, the result is an empty
            // string rather than a path to a missing file.
            Assert.Equal("", LoginRuntime.ResolveJava(app, configured, game));
            File.WriteAllText(configured, "");
            // Once the configured file exists, that file is returned.
            Assert.Equal(configured, LoginRuntime.ResolveJava(app, configured, game));
            string bundled = Path.Combine(app, "Runtime", "Manthe", "bin", "java.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(bundled));
            File.WriteAllText(bundled, "");
            // A bundled java.exe under the app folder's Runtime\Manthe\bin takes precedence over
            // the configured one.
            Assert.Equal(bundled, LoginRuntime.ResolveJava(app, configured, game));
        }
    }
}
