/*
 * Drives one setup pass: it fetches the release list as JSON from the one allowed URL, lets the
 * parser pick a release, streams the installer into a temporary workspace while hashing it, and
 * can then launch it. Run is the only entry point and calls FetchRegistry, then DownloadAndVerify,
 * then the launcher, in that order. The workspace is created for the chosen release and disposed
 * when Run leaves. Every failure surfaces as a BootstrapFailure with a stable code and a Hebrew
 * user message. Network, timeout and I/O errors are translated at each stage, and cancellation is
 * translated once, in Run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class BootstrapEngine {
        private readonly ProductConfiguration _configuration;
        private readonly IBootstrapTransport _transport;
        private readonly RegistryParser _registryParser;
        private readonly ITemporaryWorkspaceFactory _workspaceFactory;
        private readonly IInstallerLauncher _launcher;

        internal BootstrapEngine(
            ProductConfiguration configuration,
            IBootstrapTransport transport,
            RegistryParser registryParser,
            ITemporaryWorkspaceFactory workspaceFactory,
            IInstallerLauncher launcher) {
            _configuration = configuration;
            _transport = transport;
            _registryParser = registryParser;
            _workspaceFactory = workspaceFactory;
            _launcher = launcher;
        }

        /// <summary>
        /// When launchInstaller is false, returns VerifiedOnly true with no installer outcome.
        /// Otherwise it returns only when the installer reports Success, because a UAC cancellation
        /// and every other outcome kind are thrown as failures.
        /// </summary>
        internal BootstrapResult Run(
            bool launchInstaller,
            IProgress<BootstrapProgressInfo> progress,
            CancellationToken cancellationToken) {
            try {
                Report(progress, BootstrapStage.CheckingRegistry, null, 0, 0);
                var registryJson = FetchRegistry(cancellationToken);
                var release = _registryParser.ParseAndSelect(registryJson, _configuration);
                // Checked after parsing, so a cancel during the registry stage stops the run
                // before any workspace is created.
                cancellationToken.ThrowIfCancellationRequested();

                // The using block makes the workspace's Dispose run on every exit path, including
                // thrown failures. The launch therefore happens inside it, while VerifiedPath is
                // still in scope.
                using (var workspace = _workspaceFactory.Create(release)) {
                    DownloadAndVerify(release, workspace, progress, cancellationToken);
                    if (!launchInstaller) {
                        Report(progress, BootstrapStage.Completed, release.Version, release.SizeBytes, release.SizeBytes);
                        return new BootstrapResult(release, true, null);
                    }

                    // A cancel that arrives after verification still stops the run here, before
                    // the installer is started.
                    cancellationToken.ThrowIfCancellationRequested();
                    Report(progress, BootstrapStage.LaunchingInstaller, release.Version, release.SizeBytes, release.SizeBytes);
                    // Both stages are reported back to back because LaunchAndWait blocks until the
                    // installer exits, so there is no later point to report from.
                    Report(progress, BootstrapStage.WaitingForInstaller, release.Version, release.SizeBytes, release.SizeBytes);
                    var outcome = _launcher.LaunchAndWait(workspace.VerifiedPath);
                    if (outcome.Kind == InstallerOutcomeKind.UacCancelled) {
                        throw new BootstrapFailure("UAC_CANCELLED", "ההרשאה להפעלת ההתקנה בוטלה.");
                    }
                    if (outcome.Kind != InstallerOutcomeKind.Success) {
                        throw new BootstrapFailure("INSTALLER_FAILED", "תהליך ההתקנה לא הסתיים בהצלחה.");
                    }
                    Report(progress, BootstrapStage.Completed, release.Version, release.SizeBytes, release.SizeBytes);
                    return new BootstrapResult(release, false, outcome);
                }
            } catch (OperationCanceledException ex) {
                // OperationCanceledException, whether from the token or from the transport,
                // becomes a CANCELLED failure. BootstrapFailure thrown by inner stages is not
                // caught here and passes through unchanged.
                throw new BootstrapFailure("CANCELLED", "הפעולה בוטלה. קובץ ההתקנה לא הופעל.", ex);
            }
        }

        /// <summary>
        /// Returns the registry body as text after checking origin, redirect, status, media type
        /// and size, in that order, so a wrong URL is refused before any request is sent.
        /// </summary>
        private string FetchRegistry(CancellationToken cancellationToken) {
            try {
                ValidateRegistryOrigin(_configuration.RegistryUri);
                using (var response = _transport.Open(_configuration.RegistryUri, BootstrapConstants.RegistryTimeoutMilliseconds, cancellationToken)) {
                    RejectRedirectOrUnexpectedResponseUri(response, _configuration.RegistryUri, "REGISTRY_REDIRECT");
                    if (response.StatusCode != 200) {
                        throw new BootstrapFailure(
                            "REGISTRY_HTTP_" + response.StatusCode.ToString(CultureInfo.InvariantCulture),
                            "לא ניתן להתחבר לשרת ההורדות.\nבדוק את החיבור לאינטרנט ונסה שוב.");
                    }
                    // Parameters are stripped first, so "application/json; charset=utf-8" passes.
                    // A missing header arrives as the empty string and fails.
                    if (!string.Equals(BaseContentType(response.ContentType), "application/json", StringComparison.OrdinalIgnoreCase)) {
                        throw new BootstrapFailure("REGISTRY_CONTENT_TYPE", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
                    }
                    // A ContentLength of -1, meaning no header, passes here. ReadBounded then
                    // enforces the same 262144-byte cap on the bytes actually read.
                    if (response.ContentLength > BootstrapConstants.MaxRegistryBytes) {
                        throw new BootstrapFailure("REGISTRY_TOO_LARGE", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
                    }
                    var bytes = ReadBounded(response.Body, BootstrapConstants.MaxRegistryBytes, cancellationToken);
                    try {
                        // The decoder is built to throw, so invalid UTF-8 raises
                        // DecoderFallbackException instead of being replaced with substitute
                        // characters.
                        return new UTF8Encoding(false, true).GetString(bytes);
                    } catch (DecoderFallbackException ex) {
                        throw new BootstrapFailure("REGISTRY_ENCODING", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.", ex);
                    }
                }
            } catch (BootstrapFailure) {
                // Failures that already have a code are rethrown first, so the generic network
                // catches below cannot overwrite that code.
                throw;
            } catch (TimeoutException ex) {
                throw new BootstrapFailure("REGISTRY_TIMEOUT", "לא ניתן להתחבר לשרת ההורדות.\nבדוק את החיבור לאינטרנט ונסה שוב.", ex);
            } catch (WebException ex) {
                cancellationToken.ThrowIfCancellationRequested();
                throw new BootstrapFailure("REGISTRY_NETWORK", "לא ניתן להתחבר לשרת ההורדות.\nבדוק את החיבור לאינטרנט ונסה שוב.", ex);
            } catch (IOException ex) {
                cancellationToken.ThrowIfCancellationRequested();
                throw new BootstrapFailure("REGISTRY_IO", "לא ניתן להתחבר לשרת ההורדות.\nבדוק את החיבור לאינטרנט ונסה שוב.", ex);
            }
        }

        /// <summary>
        /// Streams the payload to the workspace's partial file while hashing the same bytes, then
        /// checks size and SHA-256. Promote is called only when both match, so any earlier throw
        /// leaves the workspace unpromoted.
        /// </summary>
        private void DownloadAndVerify(
            ReleaseMetadata release,
            ITemporaryWorkspace workspace,
            IProgress<BootstrapProgressInfo> progress,
            CancellationToken cancellationToken) {
            try {
                using (var response = _transport.Open(release.PayloadUri, 15000, cancellationToken)) {
                    RejectRedirectOrUnexpectedResponseUri(response, release.PayloadUri, "PAYLOAD_REDIRECT");
                    if (response.StatusCode != 200) {
                        throw new BootstrapFailure(
                            "PAYLOAD_HTTP_" + response.StatusCode.ToString(CultureInfo.InvariantCulture),
                            "הורדת קובץ ההתקנה לא הושלמה.\nבדוק את החיבור לאינטרנט ונסה שוב.");
                    }
                    if (!IsAllowedExecutableContentType(response.ContentType)) {
                        throw new BootstrapFailure("PAYLOAD_CONTENT_TYPE", "הורדת קובץ ההתקנה לא הושלמה.\nבדוק את החיבור לאינטרנט ונסה שוב.");
                    }
                    // The length header is compared only when present. A value of -1 skips this
                    // early check and leaves the byte counts during and after the loop to decide.
                    if (response.ContentLength >= 0 && response.ContentLength != release.SizeBytes) {
                        throw new BootstrapFailure("PAYLOAD_SIZE_HEADER", "אימות קובץ ההתקנה נכשל.\nהקובץ לא הופעל ונמחק.");
                    }
                    Report(progress, BootstrapStage.Downloading, release.Version, 0, release.SizeBytes);
                    long downloaded = 0;
                    byte[] actualHash;
                    var stopwatch = Stopwatch.StartNew();
                    using (var output = workspace.OpenPartialWrite())
                    using (var sha = SHA256.Create()) {
                        var buffer = new byte[1048576];
                        while (true) {
                            cancellationToken.ThrowIfCancellationRequested();
                            // The 600000 ms total limit is checked only between reads. In
                            // HttpBootstrapTransport, a single stalled read is bounded by its
                            // 30000 ms read timeout.
                            if (stopwatch.ElapsedMilliseconds > BootstrapConstants.PayloadTotalTimeoutMilliseconds) {
                                throw new TimeoutException("Payload total timeout.");
                            }
                            int read = response.Body.Read(buffer, 0, buffer.Length);
                            if (read == 0) {
                                break;
                            }
                            // checked makes an overflow throw OverflowException, which is mapped
                            // below to PAYLOAD_SIZE.
                            downloaded = checked(downloaded + read);
                            // Checked before writing, so no more than SizeBytes bytes ever reach
                            // the file. For example, with SizeBytes 5000000 and full 1048576-byte
                            // reads, a longer body fails on the fifth read, at 5242880 bytes.
                            if (downloaded > release.SizeBytes) {
                                throw new BootstrapFailure("PAYLOAD_TOO_LARGE", "אימות קובץ ההתקנה נכשל.\nהקובץ לא הופעל ונמחק.");
                            }
                            output.Write(buffer, 0, read);
                            // With a null output buffer, TransformBlock only updates the hash
                            // state.
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            Report(progress, BootstrapStage.Downloading, release.Version, downloaded, release.SizeBytes);
                        }
                        // Finalizing with an empty block is required before Hash can be read.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        output.Flush();
                        var fileStream = output as FileStream;
                        if (fileStream != null) {
                            // Flush(true) also asks the operating system to write its buffers to
                            // disk. This is done only when the stream is a FileStream.
                            fileStream.Flush(true);
                        }
                        actualHash = sha.Hash;
                    }
                    Report(progress, BootstrapStage.Verifying, release.Version, downloaded, release.SizeBytes);
                    // Catches a body shorter than expected, which the in-loop check cannot see.
                    if (downloaded != release.SizeBytes) {
                        throw new BootstrapFailure("PAYLOAD_SIZE", "אימות קובץ ההתקנה נכשל.\nהקובץ לא הופעל ונמחק.");
                    }
                    var expectedHash = HexToBytes(release.Sha256);
                    // All bytes are compared no matter where the first difference lies.
                    if (!FixedTimeEquals(actualHash, expectedHash)) {
                        throw new BootstrapFailure("PAYLOAD_SHA256", "אימות קובץ ההתקנה נכשל.\nהקובץ לא הופעל ונמחק.");
                    }
                    workspace.Promote();
                }
            } catch (BootstrapFailure) {
                throw;
            } catch (TimeoutException ex) {
                throw new BootstrapFailure("PAYLOAD_TIMEOUT", "הורדת קובץ ההתקנה לא הושלמה.\nבדוק את החיבור לאינטרנט ונסה שוב.", ex);
            } catch (WebException ex) {
                cancellationToken.ThrowIfCancellationRequested();
                throw new BootstrapFailure("PAYLOAD_NETWORK", "הורדת קובץ ההתקנה לא הושלמה.\nבדוק את החיבור לאינטרנט ונסה שוב.", ex);
            } catch (IOException ex) {
                cancellationToken.ThrowIfCancellationRequested();
                throw new BootstrapFailure("PAYLOAD_IO", "הורדת קובץ ההתקנה לא הושלמה.\nבדוק את החיבור לאינטרנט ונסה שוב.", ex);
            } catch (OverflowException ex) {
                throw new BootstrapFailure("PAYLOAD_SIZE", "אימות קובץ ההתקנה נכשל.\nהקובץ לא הופעל ונמחק.", ex);
            }
        }
        private void ValidateRegistryOrigin(Uri uri) {
            var expected = "https://" + _configuration.RegistryHost + "/downloads/releases.json";
            if (!string.Equals(uri.AbsoluteUri, expected, StringComparison.Ordinal)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                || !string.Equals(uri.Host, _configuration.RegistryHost, StringComparison.OrdinalIgnoreCase)
                || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)) {
                throw new BootstrapFailure("REGISTRY_ORIGIN", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
        }

        /// <summary>
        /// HttpBootstrapTransport turns off auto-redirect, so a 3xx arrives here as a status and is
        /// refused. The final URI must also equal the requested one ordinally, and a null
        /// ResponseUri counts as a mismatch. Callers run this before their own status check, so a
        /// redirect reports this code rather than an HTTP code.
        /// </summary>
        private static void RejectRedirectOrUnexpectedResponseUri(INetworkResponse response, Uri expected, string code) {
            if (response.StatusCode >= 300 && response.StatusCode <= 399) {
                throw new BootstrapFailure(code, "קישור ההורדה שהתקבל אינו מאושר.\nההתקנה נעצרה בבטחה.");
            }
            if (response.ResponseUri == null || !string.Equals(response.ResponseUri.AbsoluteUri, expected.AbsoluteUri, StringComparison.Ordinal)) {
                throw new BootstrapFailure(code, "קישור ההורדה שהתקבל אינו מאושר.\nההתקנה נעצרה בבטחה.");
            }
        }

        /// <summary>
        /// Copies the stream into memory in 8192-byte reads and checks the running total before
        /// each write, so the buffer never grows past maximum. With maximum 262144, 32 full reads
        /// fit and one more byte throws REGISTRY_TOO_LARGE.
        /// </summary>
        private static byte[] ReadBounded(Stream stream, int maximum, CancellationToken cancellationToken) {
            using (var output = new MemoryStream()) {
                var buffer = new byte[8192];
                while (true) {
                    cancellationToken.ThrowIfCancellationRequested();
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read == 0) {
                        break;
                    }
                    if (output.Length + read > maximum) {
                        throw new BootstrapFailure("REGISTRY_TOO_LARGE", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
                    }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns the media type before any ';' parameters, trimmed. Null or whitespace yields the
        /// empty string, which matches none of the accepted types.
        /// </summary>
        private static string BaseContentType(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }
            int semicolon = value.IndexOf(';');
            return (semicolon < 0 ? value : value.Substring(0, semicolon)).Trim();
        }

        /// <summary>
        /// Accepts only the three listed media types, ignoring case and parameters.
        /// </summary>
        private static bool IsAllowedExecutableContentType(string value) {
            var baseType = BaseContentType(value);
            return string.Equals(baseType, "application/vnd.microsoft.portable-executable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(baseType, "application/octet-stream", StringComparison.OrdinalIgnoreCase)
                || string.Equals(baseType, "application/x-msdownload", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses each two-character pair as one hex byte, so a 64-character digest yields the 32
        /// bytes that SHA-256 produces.
        /// </summary>
        private static byte[] HexToBytes(string value) {
            var bytes = new byte[value.Length / 2];
            for (int i = 0; i < bytes.Length; i++) {
                bytes[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        /// <summary>
        /// Folds the length difference and every byte difference into one accumulator. It loops
        /// over the longer array with zero padding and never exits early. For example, lengths 32
        /// and 31 already make diff nonzero before the loop starts.
        /// </summary>
        private static bool FixedTimeEquals(byte[] left, byte[] right) {
            int diff = left.Length ^ right.Length;
            int max = Math.Max(left.Length, right.Length);
            for (int i = 0; i < max; i++) {
                byte a = i < left.Length ? left[i] : (byte)0;
                byte b = i < right.Length ? right[i] : (byte)0;
                diff |= a ^ b;
            }
            return diff == 0;
        }

        /// <summary>
        /// Nothing is reported when no progress sink was supplied.
        /// </summary>
        private static void Report(IProgress<BootstrapProgressInfo> progress, BootstrapStage stage, string version, long downloaded, long total) {
            if (progress != null) {
                progress.Report(new BootstrapProgressInfo(stage, version, downloaded, total));
            }
        }
    }
}
