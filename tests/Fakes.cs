/*
 * Test doubles for the engine's seams, and a Scenario that joins them the way Program joins the
 * real classes: a valid catalogue and payload served by a fake transport, a workspace factory
 * over a private temporary folder, and a launcher that records what it was handed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Rentanix.PhotoStudio.Bootstrap.Tests
{
    internal static class Catalogue {
        /// <summary>
        /// A valid catalogue for the magnets product, written with ' for ". Family and product
        /// lifecycles differ in message_he ('f' and 'p') so a case can change one of them.
        /// </summary>
        internal static string Text(long size, string sha256) {
            return ("{'schema_version':2,'contract_version':2,'registry_revision':7," +
                "'family_lifecycle':{'state':'active','effective_date':null,'message_he':'f','customer_url':'https://bootstrap-files.example/downloads/'}," +
                "'products':{'magnets':{" +
                "'lifecycle':{'state':'active','effective_date':null,'message_he':'p','customer_url':'https://bootstrap-files.example/magnets/'}," +
                "'channels':{'stable':{'platforms':{'windows':{'version':'3.1.0','file_version':'3.1.0.0'," +
                "'release_date':'2026-12-01','publication_state':'published','minimum_bootstrap_contract':2," +
                "'payload':{'filename':'Setup-3.1.0.exe','size_bytes':" + size + ",'sha256':'" + sha256 + "'," +
                "'url':'https://bootstrap-files.example/magnets/3.1.0/Setup-3.1.0.exe'}}}}}}}}").Replace('\'', '"');
        }

        internal static string Sha256(byte[] bytes) {
            using (var sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }
    }

    internal sealed class FakeResponse : INetworkResponse {
        private Stream _body;
        internal byte[] Bytes;
        /// <summary>
        /// The length header; null sends the body's length, -1 sends none.
        /// </summary>
        internal long? Length;
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; }
        public long ContentLength { get { return Length ?? Bytes.Length; } }
        public Uri ResponseUri { get; set; }
        public string Location { get { return string.Empty; } }
        public Stream Body { get { return _body ?? (_body = new MemoryStream(Bytes)); } set { _body = value; } }
        public void Dispose() { }
    }

    /// <summary>
    /// A body whose read fails the way a request aborted by a cancel does: the token is already
    /// cancelled and the read throws a WebException.
    /// </summary>
    internal sealed class AbortedBody : MemoryStream {
        private readonly CancellationTokenSource _cancellation;
        internal AbortedBody(CancellationTokenSource cancellation) { _cancellation = cancellation; }

        public override int Read(byte[] buffer, int offset, int count) {
            _cancellation.Cancel();
            throw new WebException("The request was aborted.", WebExceptionStatus.RequestCanceled);
        }
    }

    internal sealed class FakeTransport : IBootstrapTransport {
        internal readonly Dictionary<Uri, FakeResponse> Responses = new Dictionary<Uri, FakeResponse>();
        internal readonly Dictionary<Uri, Exception> Failures = new Dictionary<Uri, Exception>();
        internal int Opened;
        internal int LatencyMilliseconds;

        public INetworkResponse Open(Uri uri, int timeoutMilliseconds, CancellationToken cancellationToken) {
            Opened++;
            Thread.Sleep(LatencyMilliseconds);
            if (Failures.ContainsKey(uri)) { throw Failures[uri]; }
            var response = Responses[uri];
            response.ResponseUri = response.ResponseUri ?? uri;
            return response;
        }
    }

    internal sealed class FakeDiskSpace : IDiskSpaceChecker {
        internal bool Space = true;
        public bool HasSpace(string path, long requiredBytes) { return Space; }
    }

    internal sealed class FakeLauncher : IInstallerLauncher {
        internal InstallerOutcome Outcome = new InstallerOutcome(InstallerOutcomeKind.Success, 0);
        internal byte[] Launched;

        public InstallerOutcome LaunchAndWait(string verifiedInstallerPath) {
            Launched = File.ReadAllBytes(verifiedInstallerPath);
            return Outcome;
        }
    }

    public sealed class Scenario : IDisposable {
        internal static readonly Uri PayloadUri = new Uri("https://bootstrap-files.example/magnets/3.1.0/Setup-3.1.0.exe");
        internal readonly byte[] Payload = Encoding.ASCII.GetBytes("stand-in installer bytes");
        internal readonly FakeTransport Transport = new FakeTransport();
        internal readonly FakeDiskSpace Disk = new FakeDiskSpace();
        internal readonly FakeLauncher Launcher = new FakeLauncher();
        internal readonly FakeResponse Registry = new FakeResponse { ContentType = "application/json; charset=utf-8" };
        internal readonly FakeResponse Download = new FakeResponse { ContentType = "application/octet-stream" };
        internal readonly string TempBase = Path.Combine(Path.GetTempPath(), "bootstrap-tests-" + Guid.NewGuid().ToString("N"));
        internal readonly BootstrapEngine Engine;

        internal Scenario() : this(MagnetsProduct.Create()) { }

        internal Scenario(ProductConfiguration configuration) {
            Directory.CreateDirectory(TempBase);
            Serve(Payload.Length, Catalogue.Sha256(Payload));
            Download.Bytes = Payload;
            Transport.Responses[configuration.RegistryUri] = Registry;
            Transport.Responses[PayloadUri] = Download;
            Engine = new BootstrapEngine(
                configuration,
                Transport,
                new RegistryParser(),
                new SecureTemporaryWorkspaceFactory(TempBase, Disk),
                Launcher);
        }

        internal void Serve(long size, string sha256) {
            Registry.Bytes = Encoding.UTF8.GetBytes(Catalogue.Text(size, sha256));
        }

        /// <summary>
        /// Runs the engine and returns the failure's code, or "OK".
        /// </summary>
        internal string Code(bool launchInstaller = true, CancellationToken cancellationToken = default(CancellationToken)) {
            return CodeOf(() => Engine.Run(launchInstaller, null, cancellationToken));
        }

        internal static string CodeOf(Action action) {
            try {
                action();
                return "OK";
            } catch (BootstrapFailure failure) {
                return failure.Code;
            }
        }

        internal string[] Leftovers() { return Directory.GetFileSystemEntries(TempBase); }

        public void Dispose() { Directory.Delete(TempBase, true); }
    }

    internal static class Window {
        /// <summary>
        /// Shows a BootstrapForm over each engine in turn, all on one UI thread, waits until its
        /// run has ended (Close is offered), records the texts of the visible labels and buttons,
        /// then leaves through the Close button. Returns each window's exit code and texts.
        /// </summary>
        internal static List<Tuple<int, List<string>>> Show(params BootstrapEngine[] engines) {
            var results = new List<Tuple<int, List<string>>>();
            var thread = new Thread(delegate() {
                foreach (var engine in engines) {
                    var form = new BootstrapForm(MagnetsProduct.Create(), engine);
                    var shown = new List<string>();
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += delegate {
                        var controls = Visible(form).ToList();
                        var close = controls.OfType<Button>().FirstOrDefault(b => b.Text == "סגור");
                        if (close == null) { return; }
                        timer.Stop();
                        shown.AddRange(controls.Select(c => c.Text));
                        close.PerformClick();
                    };
                    timer.Start();
                    Application.Run(form);
                    timer.Dispose();
                    results.Add(Tuple.Create(form.ExitCode, shown));
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000));
            return results;
        }

        private static IEnumerable<Control> Visible(Control parent) {
            foreach (Control child in parent.Controls) {
                if (!child.Visible) { continue; }
                yield return child;
                foreach (var grandchild in Visible(child)) { yield return grandchild; }
            }
        }
    }
}
