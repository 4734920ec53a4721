/*
 * Turns the downloaded release catalogue text into one ReleaseMetadata for the configured product,
 * channel and platform. At the first problem it throws a BootstrapFailure that carries a short
 * code and a user-facing message. The text first goes through the duplicate-key scan in
 * StrictJson, is then deserialized into nested dictionaries, and is walked from the root to
 * products, channels, platforms, the release and its payload. Every value is read through the
 * Require helpers, which reject missing, null, wrongly typed, blank-edged, over-long or
 * control-character values. Lifecycle blocks are checked only under contract 2, and the payload
 * link must be rebuilt exactly from the configured host, the product id, the version and the
 * filename.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class RegistryParser
    {
        private static readonly Regex VersionPattern = new Regex(@"^(?:0|[1-9][0-9]*)(?:\.(?:0|[1-9][0-9]*)){1,3}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Must start with a letter or digit and may then use letters, digits, dot, underscore and
        /// hyphen, 1 to 160 characters in all, so path separators and spaces never reach the file
        /// name.
        /// </summary>
        private static readonly Regex FilenamePattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hex digits in either case; the value is lowercased after it passes.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Runs its checks from the root downward and stops at the first failure, so a catalogue
        /// with several faults reports only the first one met. It returns only when every field of
        /// the selected release and its payload is valid.
        /// </summary>
        internal ReleaseMetadata ParseAndSelect(string json, ProductConfiguration configuration)
        {
            // The duplicate-key scan runs on the raw text before deserialization, so every key the
            // dictionaries below expose occurred exactly once in its object.
            StrictJson.ValidateNoDuplicateKeys(json);
            object raw;
            try
            {
                // Caps the input at 262144 characters and the nesting at 32 levels.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = BootstrapConstants.MaxRegistryBytes, RecursionLimit = 32 };
                raw = serializer.DeserializeObject(json);
            }
            catch (BootstrapFailure)
            {
                // Failures that already carry a code pass through unchanged; any other exception
                // from the deserializer becomes REGISTRY_JSON.
                throw;
            }
            catch (Exception ex)
            {
                throw new BootstrapFailure("REGISTRY_JSON", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.", ex);
            }

            IDictionary<string, object> root = RequireObject(raw, "REGISTRY_ROOT");
            int schema = RequireInteger(root, "schema_version", "REGISTRY_SCHEMA");
            int contract = RequireInteger(root, "contract_version", "REGISTRY_CONTRACT");
            // Schema must be exactly 2 and contract must be 1 or 2. Anything else means this
            // launcher cannot read the catalogue, so the user is told to get a newer launcher
            // instead of being shown a data error.
            if (schema != BootstrapConstants.SupportedSchemaVersion || contract < BootstrapConstants.MinimumContractVersion || contract > BootstrapConstants.SupportedContractVersion)
            {
                throw new BootstrapFailure("BOOTSTRAP_UPDATE_REQUIRED", "נדרשת גרסה חדשה יותר של מתקין RENTANIX Photostudio.\nהורד אותה ממרכז ההורדות הרשמי.");
            }
            // Only checked for being a positive integer; the value itself is not used further.
            RequirePositiveLong(root, "registry_revision", "REGISTRY_REVISION");

            // Lifecycle blocks are read only from contract 2 on; under contract 1 they are neither
            // read nor required. RequireLifecycle validates the whole block, and only the
            // "retired" state stops the run here.
            if (contract >= 2 && string.Equals(RequireLifecycle(root, "family_lifecycle", configuration, "REGISTRY_FAMILY_LIFECYCLE"), "retired", StringComparison.Ordinal))
            {
                throw new BootstrapFailure("FAMILY_RETIRED", "התוכנה אינה זמינה כרגע להורדה.\nנסה שוב מאוחר יותר.");
            }

            IDictionary<string, object> products = RequireObject(Require(root, "products"), "REGISTRY_PRODUCTS");
            object productValue;
            // The product, channel and platform keys come from the configuration; a missing key at
            // each level gets its own NOT_FOUND code.
            if (!products.TryGetValue(configuration.ProductId, out productValue))
            {
                throw new BootstrapFailure("PRODUCT_NOT_FOUND", "התוכנה אינה זמינה כרגע להורדה.\nנסה שוב מאוחר יותר.");
            }
            IDictionary<string, object> product = RequireObject(productValue, "REGISTRY_PRODUCT");
            if (contract >= 2 && string.Equals(RequireLifecycle(product, "lifecycle", configuration, "REGISTRY_PRODUCT_LIFECYCLE"), "retired", StringComparison.Ordinal))
            {
                throw new BootstrapFailure("PRODUCT_RETIRED", "התוכנה אינה זמינה כרגע להורדה.\nנסה שוב מאוחר יותר.");
            }

            IDictionary<string, object> channels = RequireObject(Require(product, "channels"), "REGISTRY_CHANNELS");
            object channelValue;
            if (!channels.TryGetValue(configuration.Channel, out channelValue))
            {
                throw new BootstrapFailure("CHANNEL_NOT_FOUND", "התוכנה אינה זמינה כרגע להורדה.\nנסה שוב מאוחר יותר.");
            }
            IDictionary<string, object> channel = RequireObject(channelValue, "REGISTRY_CHANNEL");
            IDictionary<string, object> platforms = RequireObject(Require(channel, "platforms"), "REGISTRY_PLATFORMS");
            object releaseValue;
            if (!platforms.TryGetValue(configuration.Platform, out releaseValue))
            {
                throw new BootstrapFailure("PLATFORM_NOT_FOUND", "התוכנה אינה זמינה כרגע להורדה.\nנסה שוב מאוחר יותר.");
            }
            IDictionary<string, object> releaseObject = RequireObject(releaseValue, "REGISTRY_RELEASE");
            // Both version strings are limited to 32 characters before the pattern check.
            string version = RequireText(releaseObject, "version", 32, "REGISTRY_VERSION");
            string fileVersion = RequireText(releaseObject, "file_version", 32, "REGISTRY_FILE_VERSION");
            if (!VersionPattern.IsMatch(version) || !VersionPattern.IsMatch(fileVersion))
            {
                throw new BootstrapFailure("REGISTRY_VERSION", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            // Exactly ten characters in the form four-digit year, two-digit month, two-digit day
            // joined by hyphens. A single-digit month or day, or a day that does not exist in that
            // month, fails TryParseExact. The parsed value only serves as a check; the original
            // text is returned.
            string releaseDate = RequireText(releaseObject, "release_date", 10, "REGISTRY_DATE");
            DateTime parsedDate;
            if (!DateTime.TryParseExact(releaseDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                throw new BootstrapFailure("REGISTRY_DATE", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            // Only the exact lowercase state "published" is accepted.
            if (!string.Equals(RequireText(releaseObject, "publication_state", 32, "REGISTRY_STATE"), "published", StringComparison.Ordinal))
            {
                throw new BootstrapFailure("RELEASE_NOT_PUBLISHED", "התוכנה אינה זמינה כרגע להורדה.\nנסה שוב מאוחר יותר.");
            }

            // Gives the oldest launcher contract able to install this release. Zero or a negative
            // number is malformed data, while 3 or more means this launcher, which handles up to
            // 2, is too old.
            int minimumContract = RequireInteger(releaseObject, "minimum_bootstrap_contract", "REGISTRY_MINIMUM_CONTRACT");
            if (minimumContract < 1)
            {
                throw new BootstrapFailure("REGISTRY_MINIMUM_CONTRACT", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            if (minimumContract > BootstrapConstants.SupportedContractVersion)
            {
                throw new BootstrapFailure("BOOTSTRAP_UPDATE_REQUIRED", "נדרשת גרסה חדשה יותר של מתקין RENTANIX Photostudio.\nהורד אותה ממרכז ההורדות הרשמי.");
            }

            IDictionary<string, object> payload = RequireObject(Require(releaseObject, "payload"), "REGISTRY_PAYLOAD");
            string filename = RequireText(payload, "filename", 160, "REGISTRY_FILENAME");
            // The name must match the pattern, contain the release version verbatim and end in
            // .exe in any letter case. For version 3.1.0, "Setup-3.1.0.exe" passes and
            // "Setup-3.1.exe" fails.
            if (!FilenamePattern.IsMatch(filename) || filename.IndexOf(version, StringComparison.Ordinal) < 0 || !filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new BootstrapFailure("REGISTRY_FILENAME", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            long size = RequirePositiveLong(payload, "size_bytes", "REGISTRY_SIZE");
            // Sizes above 2147483648 bytes (2 GiB) are refused; with the positive check this keeps
            // the size within 1..2147483648.
            if (size > BootstrapConstants.MaxPayloadBytes)
            {
                throw new BootstrapFailure("REGISTRY_SIZE", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            string sha256 = RequireText(payload, "sha256", 64, "REGISTRY_SHA256");
            if (!Sha256Pattern.IsMatch(sha256))
            {
                throw new BootstrapFailure("REGISTRY_SHA256", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            // Stored lowercased so the returned value has a single form whatever case the
            // catalogue used.
            sha256 = sha256.ToLowerInvariant();
            string rawUrl = RequireText(payload, "url", 2048, "REGISTRY_URL");
            // The URL check uses the version and filename, so both must already be validated at
            // this point.
            Uri uri = ValidatePayloadUri(rawUrl, configuration, version, filename);

            return new ReleaseMetadata
            {
                Version = version,
                FileVersion = fileVersion,
                ReleaseDate = releaseDate,
                Filename = filename,
                PayloadUri = uri,
                SizeBytes = size,
                Sha256 = sha256,
                MinimumBootstrapContract = minimumContract
            };
        }

        private static Uri ValidatePayloadUri(string value, ProductConfiguration configuration, string version, string filename)
        {
            Uri uri;
            // First pass on the parsed URI: it must be HTTPS on the configured payload host (any
            // letter case), on the default port, with no user info, query or fragment.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
                !string.Equals(uri.Host, configuration.PayloadHost, StringComparison.OrdinalIgnoreCase) ||
                !uri.IsDefaultPort ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new BootstrapFailure("UNSAFE_PAYLOAD_URL", "קישור ההורדה שהתקבל אינו מאושר.\nההתקנה נעצרה בבטחה.");
            }

            string canonical = "https://" + configuration.PayloadHost + "/" + configuration.ProductId + "/" + version + "/" + filename;
            if (!string.Equals(value, canonical, StringComparison.Ordinal) ||
                !string.Equals(uri.AbsolutePath, "/" + configuration.ProductId + "/" + version + "/" + filename, StringComparison.Ordinal))
            {
                throw new BootstrapFailure("UNSAFE_PAYLOAD_PATH", "קישור ההורדה שהתקבל אינו מאושר.\nההתקנה נעצרה בבטחה.");
            }
            return uri;
        }

        /// <summary>
        /// Validates a lifecycle block and returns its state. The state must be one of four fixed
        /// values, message_he must be text of up to 500 characters, and customer_url must be an
        /// HTTPS link on the registry host with the default port and no user info, query or
        /// fragment. Every failure uses the caller's code.
        /// </summary>
        private static string RequireLifecycle(IDictionary<string, object> owner, string key, ProductConfiguration configuration, string code)
        {
            IDictionary<string, object> lifecycle = RequireObject(Require(owner, key), code);
            string state = RequireText(lifecycle, "state", 32, code);
            if (state != "active" && state != "notice" && state != "final_release" && state != "retired")
            {
                throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            object effectiveObject;
            // TryGetValue is used instead of Require because null is legal here while Require
            // treats null as missing. The key itself must still be present: null for "active", a
            // yyyy-MM-dd string for the other three states.
            if (!lifecycle.TryGetValue("effective_date", out effectiveObject))
            {
                throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            if (state == "active")
            {
                if (effectiveObject != null) throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            else
            {
                string effective = effectiveObject as string;
                DateTime parsedEffective;
                if (effective == null || !DateTime.TryParseExact(effective, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedEffective))
                {
                    throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
                }
            }
            RequireText(lifecycle, "message_he", 500, code);
            string customerUrl = RequireText(lifecycle, "customer_url", 2048, code);
            Uri uri;
            if (!Uri.TryCreate(customerUrl, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
                !string.Equals(uri.Host, configuration.RegistryHost, StringComparison.OrdinalIgnoreCase) ||
                !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            return state;
        }

        /// <summary>
        /// Treats an absent key and a JSON null alike and builds the code from the key, so a
        /// missing "products" reports REGISTRY_MISSING_PRODUCTS.
        /// </summary>
        private static object Require(IDictionary<string, object> value, string key)
        {
            object result;
            if (!value.TryGetValue(key, out result) || result == null)
            {
                throw new BootstrapFailure("REGISTRY_MISSING_" + key.ToUpperInvariant(), "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            return result;
        }

        private static IDictionary<string, object> RequireObject(object value, string code)
        {
            // JSON objects come back from the deserializer as string-keyed dictionaries; arrays,
            // strings and numbers fail this cast.
            IDictionary<string, object> result = value as IDictionary<string, object>;
            if (result == null)
            {
                throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            return result;
        }

        private static string RequireText(IDictionary<string, object> value, string key, int maximum, string code)
        {
            // A non-string value gives null from the cast and fails the same way as empty text.
            string result = Require(value, key) as string;
            // Rejects empty text, text longer than maximum and any leading or trailing whitespace,
            // so " published" never matches "published".
            if (result == null || result.Length == 0 || result.Length > maximum || !string.Equals(result, result.Trim(), StringComparison.Ordinal))
            {
                throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            // Control characters are rejected anywhere in the value, including line breaks and
            // tabs.
            for (int i = 0; i < result.Length; i++)
            {
                if (char.IsControl(result[i]))
                {
                    throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
                }
            }
            return result;
        }

        private static int RequireInteger(IDictionary<string, object> value, string key, string code)
        {
            object raw = Require(value, key);
            // Whole numbers boxed as int, or as long within int range, are accepted; fractional
            // values and every other type fail.
            if (raw is int) return (int)raw;
            if (raw is long && (long)raw >= int.MinValue && (long)raw <= int.MaxValue) return (int)(long)raw;
            throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
        }

        /// <summary>
        /// Accepts int or long boxes and requires a value of at least 1; zero, negatives,
        /// fractions, strings and booleans fail.
        /// </summary>
        private static long RequirePositiveLong(IDictionary<string, object> value, string key, string code)
        {
            object raw = Require(value, key);
            long result;
            if (raw is int) result = (int)raw;
            else if (raw is long) result = (long)raw;
            else throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            if (result <= 0)
            {
                throw new BootstrapFailure(code, "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            }
            return result;
        }
    }
}
