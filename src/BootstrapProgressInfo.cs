/*
 * An immutable snapshot passed to the progress sink. It holds the stage, the release version (null
 * before a release is chosen), and the downloaded and total byte counts, both zero during the
 * registry stage.
 */
namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class BootstrapProgressInfo {
        internal BootstrapStage Stage { get; private set; }
        internal string Version { get; private set; }
        internal long DownloadedBytes { get; private set; }
        internal long TotalBytes { get; private set; }

        internal BootstrapProgressInfo(
            BootstrapStage stage,
            string version,
            long downloadedBytes,
            long totalBytes) {
            Stage = stage;
            Version = version;
            DownloadedBytes = downloadedBytes;
            TotalBytes = totalBytes;
        }
    }
}
