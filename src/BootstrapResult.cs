/*
 * Result types of a successful run. InstallerOutcome pairs a kind with an exit code, which is null
 * when the installer never ran. BootstrapResult records the chosen release, whether the run
 * stopped after verification, and the installer outcome, which is null in that verify-only case.
 */
namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class InstallerOutcome {
        internal InstallerOutcomeKind Kind { get; private set; }
        internal int? ExitCode { get; private set; }

        internal InstallerOutcome(InstallerOutcomeKind kind, int? exitCode) {
            Kind = kind;
            ExitCode = exitCode;
        }
    }

    internal sealed class BootstrapResult {
        internal ReleaseMetadata Release { get; private set; }
        internal bool VerifiedOnly { get; private set; }
        internal InstallerOutcome InstallerOutcome { get; private set; }

        internal BootstrapResult(ReleaseMetadata release, bool verifiedOnly, InstallerOutcome installerOutcome) {
            Release = release;
            VerifiedOnly = verifiedOnly;
            InstallerOutcome = installerOutcome;
        }
    }
}
