/*
 * Fixed limits, timeouts and version numbers for the bootstrap, plus the ordered stages a run
 * reports through progress.
 */
using System;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal static class BootstrapConstants
    {
        internal const String BootstrapVersion = "1.1";
        internal const Int32 SupportedSchemaVersion = 2;
        internal const Int32 MinimumContractVersion = 1;
        internal const Int32 SupportedContractVersion = 2;
        /// <summary>
        /// 262,144 bytes.
        /// </summary>
        internal const Int32 MaxRegistryBytes = 256 * 1024;
        /// <summary>
        /// 2,147,483,648 bytes, written as a long literal because it exceeds Int32.MaxValue.
        /// </summary>
        internal const Int64 MaxPayloadBytes = 2147483648L;
        internal const Int32 RegistryTimeoutMilliseconds = 15000;
        internal const Int32 PayloadReadTimeoutMilliseconds = 30000;
        /// <summary>
        /// 600,000 ms, or ten minutes.
        /// </summary>
        internal const Int32 PayloadTotalTimeoutMilliseconds = 10 * 60 * 1000;
        /// <summary>
        /// 67,108,864 bytes.
        /// </summary>
        internal const Int64 DiskSafetyMarginBytes = 64L * 1024L * 1024L;
    }

    internal enum BootstrapStage
    {
        CheckingRegistry,
        Downloading,
        Verifying,
        LaunchingInstaller,
        WaitingForInstaller,
        /// <summary>
        /// The form's progress handler reacts to every stage except this one.
        /// </summary>
        Completed
    }
}
