/*
 * Holds the fixed settings of one product: identity strings, the release list URL, the hosts the
 * engine compares against, and the name of the single-instance mutex. All values are set once in
 * the constructor and are read-only afterwards. The registry URL is parsed as an absolute Uri
 * during construction, so a malformed URL throws there rather than during a download.
 */
using System;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class ProductConfiguration {
        internal string ProductId { get; private set; }
        internal string Channel { get; private set; }
        internal string Platform { get; private set; }
        internal string DisplayNameHebrew { get; private set; }
        internal Uri RegistryUri { get; private set; }
        internal string RegistryHost { get; private set; }
        internal string PayloadHost { get; private set; }
        internal string MutexName { get; private set; }

        internal ProductConfiguration(
            string productId,
            string channel,
            string platform,
            string displayNameHebrew,
            string registryUrl,
            string registryHost,
            string payloadHost,
            string mutexName) {
            ProductId = productId;
            Channel = channel;
            Platform = platform;
            DisplayNameHebrew = displayNameHebrew;
            RegistryUri = new Uri(registryUrl, UriKind.Absolute);
            RegistryHost = registryHost;
            PayloadHost = payloadHost;
            MutexName = mutexName;
        }
    }
}
