/*
 * A mutable description of one release, returned by RegistryParser.ParseAndSelect. The engine uses
 * its PayloadUri, SizeBytes, Sha256 and Version to download, verify and report the installer.
 */
using System;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class ReleaseMetadata {
        internal string Version { get; set; }
        internal string FileVersion { get; set; }
        internal string ReleaseDate { get; set; }
        internal string Filename { get; set; }
        internal Uri PayloadUri { get; set; }
        internal long SizeBytes { get; set; }
        internal string Sha256 { get; set; }
        internal int MinimumBootstrapContract { get; set; }
    }
}
