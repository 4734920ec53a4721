/*
 * Performs single GET requests with HttpWebRequest and wraps each response so the engine sees only
 * status, headers, final URI and body. Redirects are never followed. Error statuses come back as
 * ordinary responses, leaving every judgement about status, media type and URI to BootstrapEngine.
 * A cancellation registration aborts the request; the returned response owns it and releases it
 * together with the HttpWebResponse on Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class HttpBootstrapTransport : IBootstrapTransport {
        internal HttpBootstrapTransport() {
            // Replaces the process-wide protocol setting, so every later HttpWebRequest in the
            // process is limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public INetworkResponse Open(Uri uri, int timeoutMilliseconds, CancellationToken cancellationToken) {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            // Turned off so that a 3xx reaches RejectRedirectOrUnexpectedResponseUri instead of
            // being followed.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Timeout bounds getting the response, while ReadWriteTimeout bounds each later read
            // of the body stream to 30000 ms.
            request.Timeout = timeoutMilliseconds;
            request.ReadWriteTimeout = BootstrapConstants.PayloadReadTimeoutMilliseconds;
            request.UserAgent = "RENTANIX-PhotoStudio-Bootstrap/1.1";
            request.Accept = "*/*";
            request.KeepAlive = true;
            // On cancellation, Abort makes the pending request fail with a WebException, which is
            // how cancellation reaches a blocking GetResponse.
            var registration = cancellationToken.Register(() => request.Abort());
            try {
                return new HttpNetworkResponse((HttpWebResponse)request.GetResponse(), registration);
            } catch (WebException ex) {
                var failedResponse = ex.Response as HttpWebResponse;
                // A WebException that still carries an HTTP response, such as a 404, is returned
                // as a normal response so the engine can report the status code.
                if (failedResponse != null) {
                    return new HttpNetworkResponse(failedResponse, registration);
                }
                registration.Dispose();
                // Checked first because an abort surfaces as a WebException, which is turned back
                // into a cancellation here.
                if (cancellationToken.IsCancellationRequested) {
                    throw new OperationCanceledException(cancellationToken);
                }
                if (ex.Status == WebExceptionStatus.Timeout) {
                    throw new TimeoutException("Network request timed out.", ex);
                }
                throw;
            } catch {
                // Any other exception, including a failed cast, releases the registration before
                // it propagates.
                registration.Dispose();
                throw;
            }
        }

        private sealed class HttpNetworkResponse : INetworkResponse {
            private readonly HttpWebResponse _response;
            private readonly CancellationTokenRegistration _registration;

            internal HttpNetworkResponse(HttpWebResponse response, CancellationTokenRegistration registration) {
                _response = response;
                _registration = registration;
            }

            public int StatusCode { get { return (int)_response.StatusCode; } }
            public string ContentType { get { return _response.ContentType ?? string.Empty; } }
            public long ContentLength { get { return _response.ContentLength; } }
            public Uri ResponseUri { get { return _response.ResponseUri; } }
            public string Location { get { return _response.Headers["Location"] ?? string.Empty; } }
            public Stream Body { get { return _response.GetResponseStream(); } }

            public void Dispose() {
                _registration.Dispose();
                _response.Dispose();
            }
        }
    }
}
