/*
 * Entry point. It takes the single-instance mutex named in the configuration, shows the setup
 * window and returns that window's exit code. A second copy shows a right-to-left Hebrew notice
 * and exits with 3. Any command-line argument makes the process exit with 64 without showing a
 * window. The guard is held until Main returns, covering the whole life of the form.
 */
using System;
using System.Windows.Forms;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            var configuration = MagnetsProduct.Create();
            using (var guard = SingleInstanceGuard.TryAcquire(configuration.MutexName)) {
                if (guard == null) {
                    MessageBox.Show(
                        "מתקין RENTANIX Photostudio כבר פועל.",
                        "RENTANIX Photostudio",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                    return 3;
                }
                if (args.Length != 0) {
                    // Checked after the guard is taken, so even a launch with arguments briefly
                    // holds the mutex.
                    return 64;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var engine = CreateEngine(configuration);
                var form = new BootstrapForm(configuration, engine);
                Application.Run(form);
                return form.ExitCode;
            }
        }

        /// <summary>
        /// Wires the HTTP transport, registry parser, workspace factory and shell launcher into the
        /// engine.
        /// </summary>
        private static BootstrapEngine CreateEngine(ProductConfiguration configuration) {
            return new BootstrapEngine(
                configuration,
                new HttpBootstrapTransport(),
                new RegistryParser(),
                new SecureTemporaryWorkspaceFactory(),
                new WindowsInstallerLauncher());
        }
    }
}
