/*
 * Builds the fixed configuration for the magnets product on the stable Windows channel. The
 * registry URL must match the registry host given here, or ValidateRegistryOrigin refuses it.
 */
namespace Rentanix.PhotoStudio.Bootstrap
{
    internal static class MagnetsProduct {
        internal static ProductConfiguration Create() {
            return new ProductConfiguration(
                "magnets",
                "stable",
                "windows",
                "תוכנה למגנטים",
                "https://bootstrap-files.example/downloads/releases.json",
                "bootstrap-files.example",
                "bootstrap-files.example",
                "Local\\RENTANIXPhotostudio.Bootstrap.magnets");
        }
    }
}
