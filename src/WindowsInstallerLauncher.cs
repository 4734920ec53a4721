/*
 * Starts the verified installer through the shell with no arguments and its own folder as the
 * working directory, then waits with no time limit until it exits. Exit code 0 maps to Success,
 * and any other code maps to Failed with that code kept. Shell execution is what allows an
 * elevation prompt to appear. A Win32Exception with native code 1223 is reported as UacCancelled,
 * and every other launch error becomes an INSTALLER_LAUNCH failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class WindowsInstallerLauncher : IInstallerLauncher {
        public InstallerOutcome LaunchAndWait(string verifiedInstallerPath) {
            try {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = verifiedInstallerPath;
                startInfo.WorkingDirectory = Path.GetDirectoryName(verifiedInstallerPath);
                startInfo.UseShellExecute = true;
                startInfo.Arguments = string.Empty;
                using (var process = Process.Start(startInfo)) {
                    if (process == null) {
                        throw new BootstrapFailure("INSTALLER_LAUNCH", "לא ניתן להפעיל את קובץ ההתקנה המאומת.");
                    }
                    process.WaitForExit();
                    int exitCode = process.ExitCode;
                    if (exitCode == 0) {
                        return new InstallerOutcome(InstallerOutcomeKind.Success, exitCode);
                    }
                    return new InstallerOutcome(InstallerOutcomeKind.Failed, exitCode);
                }
            } catch (Win32Exception ex) {
                if (ex.NativeErrorCode == 1223) {
                    return new InstallerOutcome(InstallerOutcomeKind.UacCancelled, null);
                }
                throw new BootstrapFailure("INSTALLER_LAUNCH", "לא ניתן להפעיל את קובץ ההתקנה המאומת.", ex);
            } catch (BootstrapFailure) {
                // Rethrown before the general catch, so the failure raised for a null process is
                // not wrapped a second time.
                throw;
            } catch (Exception ex) {
                throw new BootstrapFailure("INSTALLER_LAUNCH", "לא ניתן להפעיל את קובץ ההתקנה המאומת.", ex);
            }
        }
    }
}
