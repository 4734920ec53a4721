/*
 * One short test a job, through the classes as Program joins them. The full run needs the
 * stand-in release server (stubs/serve) and the window test a display (xvfb-run).
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Rentanix.PhotoStudio.Bootstrap.Tests
{
    /// <summary>
    /// FullRunInstallsTheServedReleaseAndRemovesItsFolder and ExeStartedWithAnArgumentExitsWith64
    /// start real processes, and the launcher test runs /bin/false. The other tests use Scenario's
    /// fakes or the parser alone.
    /// </summary>
    public class JobTests {
        [Fact]
        public void FullRunInstallsTheServedReleaseAndRemovesItsFolder() {
            var log = Path.Combine(Path.GetTempPath(), "rentanix-stand-in-installer.log");
            // The log is only appended to, so its length before the run marks where this run's
            // line begins. It is zero when no earlier run left a file.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            // The real transport, workspace factory and launcher make this run fetch the
            // configured catalogue and execute the downloaded payload as a process.
            var engine = new BootstrapEngine(
                MagnetsProduct.Create(),
                new HttpBootstrapTransport(),
                new RegistryParser(),
                new SecureTemporaryWorkspaceFactory(),
                new WindowsInstallerLauncher());

            // A BootstrapFailure here fails the test before any assertion runs, so reaching the
            // next line already means the run completed.
            var result = engine.Run(true, null, CancellationToken.None);

            Assert.Equal(InstallerOutcomeKind.Success, result.InstallerOutcome.Kind);
            Assert.Equal("3.1.0", result.Release.Version);
            string written;
            using (var stream = File.OpenRead(log)) {
                // Seeking past the earlier length skips lines from previous runs. Trim then drops
                // the trailing newline, so the path is the final word.
                stream.Seek(before, SeekOrigin.Begin);
                written = new StreamReader(stream).ReadToEnd().Trim();
            }
            var folder = written.Split(' ').Last();
            // The installer must have run inside a per-run folder under the temporary path with
            // this prefix. By the time Run returns, the engine must have deleted that folder.
            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "RENTANIXPhotostudio-"), folder);
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void VerifyOnlyStopsBeforeTheLauncher() {
            using (var scenario = new Scenario()) {
                // Passing false stops the engine after verification. The result then has no
                // installer outcome, the launcher never read a file, and the workspace under
                // TempBase is gone.
                var result = scenario.Engine.Run(false, null, CancellationToken.None);

                Assert.True(result.VerifiedOnly);
                Assert.Null(result.InstallerOutcome);
                Assert.Null(scenario.Launcher.Launched);
                Assert.Empty(scenario.Leftovers());
            }
        }

        [Fact]
        public void ParseAndSelectReturnsTheConfiguredRelease() {
            var release = new RegistryParser().ParseAndSelect(Catalogue.Text(4096, new string('A', 64)), MagnetsProduct.Create());

            Assert.Equal("3.1.0", release.Version);
            Assert.Equal("Setup-3.1.0.exe", release.Filename);
            Assert.Equal(4096, release.SizeBytes);
            Assert.Equal(new string('a', 64), release.Sha256);
            Assert.Equal(Scenario.PayloadUri, release.PayloadUri);
        }

        [Fact]
        public void WindowShowsTheOutcomeAndSetsTheExitCode() {
            using (var failing = new Scenario())
            using (var passing = new Scenario())
            using (var refused = new Scenario()) {
                // A 503 from the catalogue request should surface in the window as the support
                // code REGISTRY_HTTP_503 and end with exit code 1.
                failing.Registry.StatusCode = 503;
                // Under Mono the window's first progress report can be handled after an instant
                // failure and cover its message; a real server never answers that fast.
                failing.Transport.LatencyMilliseconds = 200;
                refused.Launcher.Outcome = new InstallerOutcome(InstallerOutcomeKind.UacCancelled, null);

                // The three engines run in this order on one UI thread. Each windows entry pairs
                // an exit code with the texts visible once Close appeared.
                var windows = Window.Show(failing.Engine, passing.Engine, refused.Engine);

                Assert.Equal(1, windows[0].Item1);
                Assert.Contains("לא ניתן להתחבר לשרת ההורדות.\nבדוק את החיבור לאינטרנט ונסה שוב.", windows[0].Item2);
                Assert.Contains("קוד תמיכה: REGISTRY_HTTP_503", windows[0].Item2);
                Assert.Contains("נסה שוב", windows[0].Item2);
                Assert.Equal(0, windows[1].Item1);
                Assert.Contains("ההתקנה הסתיימה בהצלחה.", windows[1].Item2);
                // The launcher read back exactly the served bytes, so the payload reached it
                // unchanged.
                Assert.Equal(passing.Payload, passing.Launcher.Launched);
                // A cancelled consent ends with 2 and offers Close alone.
                Assert.Equal(2, windows[2].Item1);
                Assert.Contains("קוד תמיכה: UAC_CANCELLED", windows[2].Item2);
                Assert.DoesNotContain("נסה שוב", windows[2].Item2);
            }
            // The trust notice's row is tall enough for every line of the notice.
            using (var form = new BootstrapForm(MagnetsProduct.Create(), null)) {
                // CreateControl builds the controls and their layout without showing the window.
                // The engine is null because nothing runs.
                form.CreateControl();
                // The notice is found by position, as the sixth child of the first top-level
                // control, so reordering the layout breaks this lookup.
                var notice = form.Controls[0].Controls[5];
                Assert.StartsWith("נדרש חיבור לאינטרנט.", notice.Text);
                // The preferred height at the current width must not exceed the actual height,
                // otherwise the last lines of the notice would be clipped.
                Assert.InRange(notice.GetPreferredSize(new Size(notice.Width, 0)).Height, 1, notice.Height);
            }
        }

        [Fact]
        public void ExeStartedWithAnArgumentExitsWith64() {
            // The built executable is started directly, and any argument must end it with exit
            // code 64. The 60-second wait keeps a hung process from blocking the suite.
            var start = new ProcessStartInfo(typeof(Program).Assembly.Location, "--verify") { UseShellExecute = false };
            using (var process = Process.Start(start)) {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(64, process.ExitCode);
            }
        }

        [Fact]
        public void SecondGuardIsRefusedWhileTheMutexIsHeld() {
            var name = MagnetsProduct.Create().MutexName;
            using (var guard = SingleInstanceGuard.TryAcquire(name)) {
                Assert.NotNull(guard);
                SingleInstanceGuard second = null;
                // The second attempt runs on another thread because a mutex already owned by a
                // thread can be acquired again by that same thread.
                var other = new Thread(delegate() { second = SingleInstanceGuard.TryAcquire(name); });
                other.Start();
                other.Join();
                Assert.Null(second);
            }
        }

        [Fact]
        public void LauncherKeepsTheInstallersExitCodeAndRefusesAMissingFile() {
            var launcher = new WindowsInstallerLauncher();

            // /bin/false exits with 1, so a nonzero exit maps to Failed while keeping the
            // installer's own code.
            var outcome = launcher.LaunchAndWait("/bin/false");

            Assert.Equal(InstallerOutcomeKind.Failed, outcome.Kind);
            Assert.Equal(1, outcome.ExitCode);
            // A fresh GUID name gives a path that does not exist. Starting it must raise a
            // BootstrapFailure coded INSTALLER_LAUNCH rather than another exception.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            Assert.Equal("INSTALLER_LAUNCH", Scenario.CodeOf(() => launcher.LaunchAndWait(missing)));
        }

        [Fact]
        public void CancelledRunStartsNoInstaller() {
            using (var scenario = new Scenario())
            using (var cancellation = new CancellationTokenSource()) {
                // A token cancelled before the run starts must already yield CANCELLED.
                Assert.Equal("CANCELLED", scenario.Code(true, new CancellationToken(true)));
                // A cancel mid-download aborts the request, so the body's read fails.
                scenario.Download.Body = new AbortedBody(cancellation);
                Assert.Equal("CANCELLED", scenario.Code(true, cancellation.Token));
                Assert.Null(scenario.Launcher.Launched);
                Assert.Empty(scenario.Leftovers());
            }
        }
    }
}
