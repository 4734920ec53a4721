/*
 * The rules the jobs rest on: the strict JSON scan, the catalogue rules, the engine's checks on
 * the catalogue and payload responses, and the mapping of installer outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Rentanix.PhotoStudio.Bootstrap.Tests
{
    public class RuleTests {
        [Theory]
        [InlineData("{\"a\":1,\"a\":2}", "REGISTRY_DUPLICATE_KEY")]
        [InlineData("{\"a\\u0062\":1,\"ab\":2}", "REGISTRY_DUPLICATE_KEY")]
        [InlineData("{\"a\":{\"a\":1},\"b\":[{\"a\":2}]}", "OK")]
        [InlineData("[-0.5e+3,true,null,\"\\n\"]", "OK")]
        [InlineData("{\"a\":1,}", "REGISTRY_JSON")]
        [InlineData("[01]", "REGISTRY_JSON")]
        [InlineData("[1.]", "REGISTRY_JSON")]
        [InlineData("\"\\x\"", "REGISTRY_JSON")]
        [InlineData("{} x", "REGISTRY_JSON")]
        public void StrictJsonRefusesDuplicateKeysAndGrammarErrors(string text, string code) {
            Assert.Equal(code, Scenario.CodeOf(() => StrictJson.ValidateNoDuplicateKeys(text)));
        }

        /// <summary>
        /// Schema or contract 3 exceeds the supported 2, which means the bootstrap itself needs
        /// updating, while 0 is below the minimum contract of 1. A size of 2147483649 is one byte
        /// over MaxPayloadBytes, and 2026-02-30 is not a calendar date. An active product lifecycle
        /// carrying a date, or a family customer URL on another host, is a malformed lifecycle
        /// block.
        /// </summary>
        [Theory]
        [InlineData("'schema_version':2", "'schema_version':3", "BOOTSTRAP_UPDATE_REQUIRED")]
        [InlineData("'minimum_bootstrap_contract':2", "'minimum_bootstrap_contract':3", "BOOTSTRAP_UPDATE_REQUIRED")]
        [InlineData("'minimum_bootstrap_contract':2", "'minimum_bootstrap_contract':0", "REGISTRY_MINIMUM_CONTRACT")]
        [InlineData("'schema_version':2", "'schema_version':'2'", "REGISTRY_SCHEMA")]
        [InlineData("'state':'active','effective_date':null,'message_he':'f'", "'state':'retired','effective_date':'2026-01-01','message_he':'f'", "FAMILY_RETIRED")]
        [InlineData("'state':'active','effective_date':null,'message_he':'p'", "'state':'retired','effective_date':'2026-01-01','message_he':'p'", "PRODUCT_RETIRED")]
        [InlineData("'effective_date':null,'message_he':'p'", "'effective_date':'2026-01-01','message_he':'p'", "REGISTRY_PRODUCT_LIFECYCLE")]
        [InlineData("'customer_url':'https://bootstrap-files.example/downloads/'", "'customer_url':'https://other.example/downloads/'", "REGISTRY_FAMILY_LIFECYCLE")]
        [InlineData("'products'", "'items'", "REGISTRY_MISSING_PRODUCTS")]
        [InlineData("'magnets':{", "'posters':{", "PRODUCT_NOT_FOUND")]
        [InlineData("'stable'", "'beta'", "CHANNEL_NOT_FOUND")]
        [InlineData("'windows'", "'macos'", "PLATFORM_NOT_FOUND")]
        [InlineData("'publication_state':'published'", "'publication_state':'draft'", "RELEASE_NOT_PUBLISHED")]
        [InlineData("'publication_state':'published'", "'publication_state':' published'", "REGISTRY_STATE")]
        [InlineData("'file_version':'3.1.0.0'", "'file_version':'3.01'", "REGISTRY_VERSION")]
        [InlineData("2026-12-01", "2026-02-30", "REGISTRY_DATE")]
        [InlineData("'filename':'Setup-3.1.0.exe'", "'filename':'Setup-3.1.0.msi'", "REGISTRY_FILENAME")]
        [InlineData("'size_bytes':4096", "'size_bytes':0", "REGISTRY_SIZE")]
        [InlineData("'size_bytes':4096", "'size_bytes':2147483649", "REGISTRY_SIZE")]
        [InlineData("'sha256':'a", "'sha256':'g", "REGISTRY_SHA256")]
        [InlineData("'url':'https:", "'url':'http:", "UNSAFE_PAYLOAD_URL")]
        [InlineData("/magnets/3.1.0/Setup", "/magnets/3.0.0/Setup", "UNSAFE_PAYLOAD_PATH")]
        public void ParserRefusesEachClassOfFault(string valid, string faulty, string code) {
            var text = Catalogue.Text(4096, new string('a', 64));
            // This guard ensures the valid fragment really occurs. Otherwise Replace would change
            // nothing, and the row would only test the unaltered catalogue.
            Assert.Contains(valid.Replace('\'', '"'), text);

            // Both fragments are written with ' for " just as Catalogue.Text is, so each is
            // converted before the swap.
            Assert.Equal(code, Parse(text.Replace(valid.Replace('\'', '"'), faulty.Replace('\'', '"'))));
        }

        [Fact]
        public void LifecycleBlocksAreRequiredOnlyUnderContractTwo() {
            // The pattern deletes both lifecycle objects along with their trailing commas. [^}]*
            // suffices because neither block holds a nested object.
            var text = Regex.Replace(Catalogue.Text(4096, new string('a', 64)), "\"(family_)?lifecycle\":\\{[^}]*\\},", string.Empty);

            // Under contract 2 the missing family block is refused, while declaring contract 1
            // makes the same text pass.
            Assert.Equal("REGISTRY_MISSING_FAMILY_LIFECYCLE", Parse(text));
            Assert.Equal("OK", Parse(text.Replace("\"contract_version\":2", "\"contract_version\":1")));
        }

        public static IEnumerable<object[]> ResponseFaults() {
            var registry = MagnetsProduct.Create().RegistryUri;
            var cases = new Dictionary<string, Action<Scenario>> {
                { "REGISTRY_REDIRECT", s => s.Registry.StatusCode = 302 },
                { "REGISTRY_REDIRECT ", s => s.Registry.ResponseUri = new Uri("https://bootstrap-files.example/downloads/other.json") },
                { "REGISTRY_HTTP_404", s => s.Registry.StatusCode = 404 },
                { "REGISTRY_CONTENT_TYPE", s => s.Registry.ContentType = "text/html" },
                { "REGISTRY_TOO_LARGE", s => s.Registry.Length = 262145 },
                { "REGISTRY_TOO_LARGE ", s => { s.Registry.Length = -1; s.Registry.Bytes = new byte[262145]; } },
                { "REGISTRY_ENCODING", s => s.Registry.Bytes = new byte[] { 0x22, 0xC3, 0x28, 0x22 } },
                { "REGISTRY_NETWORK", s => s.Transport.Failures[registry] = new WebException("refused") },
                { "REGISTRY_TIMEOUT", s => s.Transport.Failures[registry] = new TimeoutException() },
                { "PAYLOAD_HTTP_500", s => s.Download.StatusCode = 500 },
                { "PAYLOAD_CONTENT_TYPE", s => s.Download.ContentType = "text/html" },
                { "PAYLOAD_SIZE_HEADER", s => s.Download.Length = 1 },
                { "PAYLOAD_TOO_LARGE", s => { s.Download.Length = -1; s.Download.Bytes = s.Payload.Concat(new byte[1]).ToArray(); } },
                { "PAYLOAD_SIZE", s => { s.Download.Length = -1; s.Download.Bytes = s.Payload.Skip(1).ToArray(); } },
                { "PAYLOAD_SHA256", s => s.Serve(s.Payload.Length, Catalogue.Sha256(new byte[s.Payload.Length])) },
                { "PAYLOAD_IO", s => s.Transport.Failures[Scenario.PayloadUri] = new System.IO.IOException() },
                { "DISK_SPACE", s => s.Disk.Space = false },
            };
            return cases.Select(c => new object[] { c.Key.Trim(), c.Value });
        }

        [Theory]
        [MemberData(nameof(ResponseFaults))]
        public void EngineRefusesFaultyResponsesAndLeavesNothingBehind(string code, Action<Scenario> fault) {
            using (var scenario = new Scenario()) {
                fault(scenario);

                // Each fault must fail with its own code, never reach the launcher, and leave
                // TempBase empty.
                Assert.Equal(code, scenario.Code());
                Assert.Null(scenario.Launcher.Launched);
                Assert.Empty(scenario.Leftovers());
            }
        }

        [Fact]
        public void EngineSendsNothingToAnotherRegistryOrigin() {
            // The registry URL carries port 8443. Opened staying 0 shows that the origin is
            // refused before any request is made.
            var configuration = new ProductConfiguration("magnets", "stable", "windows", "x",
                "https://bootstrap-files.example:8443/downloads/releases.json",
                "bootstrap-files.example", "bootstrap-files.example", "Local\\tests");
            using (var scenario = new Scenario(configuration)) {
                Assert.Equal("REGISTRY_ORIGIN", scenario.Code());
                Assert.Equal(0, scenario.Transport.Opened);
            }
        }

        [Theory]
        [InlineData("UacCancelled", "UAC_CANCELLED")]
        [InlineData("Failed", "INSTALLER_FAILED")]
        public void InstallerOutcomesOtherThanSuccessBecomeFailures(string kind, string code) {
            using (var scenario = new Scenario()) {
                // Both kinds carry exit code 5. The launcher still received the verified payload,
                // and the failure must clean up the workspace.
                scenario.Launcher.Outcome = new InstallerOutcome((InstallerOutcomeKind)Enum.Parse(typeof(InstallerOutcomeKind), kind), 5);

                Assert.Equal(code, scenario.Code());
                Assert.Equal(scenario.Payload, scenario.Launcher.Launched);
                Assert.Empty(scenario.Leftovers());
            }
        }

        [Theory]
        [InlineData("/downloads/missing.json", 404)]
        [InlineData("/magnets", 301)]
        public void TransportHandsBackErrorsAndRedirectsAsResponses(string path, int status) {
            var uri = new Uri("https://bootstrap-files.example" + path);
            // This needs the release server. Error statuses and redirects come back as responses
            // rather than exceptions, and the 301 is not followed.
            using (var response = new HttpBootstrapTransport().Open(uri, 15000, CancellationToken.None)) {
                Assert.Equal(status, response.StatusCode);
            }
        }

        private static string Parse(string text) {
            // Returns the parser's failure code, or OK when selection succeeds.
            return Scenario.CodeOf(() => new RegistryParser().ParseAndSelect(text, MagnetsProduct.Create()));
        }
    }
}
