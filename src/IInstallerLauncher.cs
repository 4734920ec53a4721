/*
 * Declares the step that starts an installer file and waits for its outcome.
 */
using System;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal interface IInstallerLauncher
    {
        InstallerOutcome LaunchAndWait(String verifiedInstallerPath);
    }
}
