/*
 * A window that drives one install run at a time, shows its progress and turns the outcome into an
 * exit code. When the window is first shown, StartRun sends the engine's Run to the thread pool.
 * Progress reports reach UpdateProgress back on the UI thread. The run ends either in success or
 * in a BootstrapFailure, and either way the buttons change to Close, plus Retry unless the user
 * cancelled. StartRun, the cancel button and OnFormClosing share _running and _cancellation, and
 * OnFormClosing refuses to close the window while a run is active.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class BootstrapForm : Form
    {
        private readonly ProductConfiguration _configuration;
        private readonly BootstrapEngine _engine;
        private readonly Label _stageLabel;
        private readonly Label _detailLabel;
        private readonly ProgressBar _progressBar;
        private readonly Button _cancelButton;
        private readonly Button _retryButton;
        private readonly Button _closeButton;
        /// <summary>
        /// StartRun creates a new source for each run, then disposes it and sets it to null in its
        /// finally block, so null here means no run is in progress.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Set from the start of StartRun until its finally block; it blocks a second concurrent
        /// run and makes OnFormClosing refuse to close.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Becomes 0 after success and 2 after either cancellation code, and stays 1 in every other
        /// case, including a window closed before any run completes.
        /// </summary>
        internal int ExitCode { get; private set; }

        internal BootstrapForm(ProductConfiguration configuration, BootstrapEngine engine)
        {
            _configuration = configuration;
            _engine = engine;
            ExitCode = 1;
            Text = "RENTANIX Photostudio";
            // RightToLeft mirrors the text for Hebrew, and RightToLeftLayout mirrors the form's
            // own layout; the latter only has effect together with RightToLeft.Yes.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            // DPI scaling against a 96 baseline lets the fixed pixel sizes below grow on high-DPI
            // screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(520, 360);
            MinimumSize = new Size(520, 330);
            Font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Point);
            // Reuses the icon embedded in this executable.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(28, 22, 28, 20);
            layout.ColumnCount = 1;
            // The seven rows are logo, title, stage, progress bar, detail, trust notice and
            // buttons; only the notice row, at 100 percent, takes up the leftover height.
            layout.RowCount = 7;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            var logo = new PictureBox();
            logo.Dock = DockStyle.Fill;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = LoadLogo();
            layout.Controls.Add(logo, 0, 0);

            var title = new Label();
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
            title.Text = _configuration.DisplayNameHebrew;
            layout.Controls.Add(title, 0, 1);

            _stageLabel = new Label();
            _stageLabel.Dock = DockStyle.Fill;
            _stageLabel.TextAlign = ContentAlignment.BottomCenter;
            _stageLabel.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
            _stageLabel.Text = "בודק את הגרסה העדכנית ביותר...";
            layout.Controls.Add(_stageLabel, 0, 2);

            _progressBar = new ProgressBar();
            _progressBar.Dock = DockStyle.Fill;
            _progressBar.Style = ProgressBarStyle.Marquee;
            _progressBar.MarqueeAnimationSpeed = 30;
            layout.Controls.Add(_progressBar, 0, 3);

            _detailLabel = new Label();
            _detailLabel.Dock = DockStyle.Fill;
            _detailLabel.TextAlign = ContentAlignment.TopCenter;
            _detailLabel.ForeColor = Color.FromArgb(74, 90, 87);
            layout.Controls.Add(_detailLabel, 0, 4);

            var trustInfo = new Label();
            trustInfo.Dock = DockStyle.Fill;
            trustInfo.TextAlign = ContentAlignment.MiddleCenter;
            trustInfo.ForeColor = Color.FromArgb(74, 90, 87);
            trustInfo.Text = "נדרש חיבור לאינטרנט. ההתקנה עשויה להציג אזהרת Windows משום שהקובץ אינו חתום דיגיטלית.";
            layout.Controls.Add(trustInfo, 0, 5);

            var actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.WrapContents = false;

            _cancelButton = NewButton("ביטול");
            _cancelButton.Click += delegate
            {
                // Only requests cancellation; the run notices it through the token that was passed
                // to the engine and then ends in StartRun's catch path.
                if (_cancellation != null) { _cancellation.Cancel(); }
            };
            actions.Controls.Add(_cancelButton);

            _retryButton = NewButton("נסה שוב");
            _retryButton.Visible = false;
            // StartRun ignores this click if a run is already active.
            _retryButton.Click += delegate { StartRun(); };
            actions.Controls.Add(_retryButton);

            _closeButton = NewButton("סגור");
            _closeButton.Visible = false;
            _closeButton.Click += delegate { Close(); };
            actions.Controls.Add(_closeButton);

            layout.Controls.Add(actions, 0, 6);
            Controls.Add(layout);
            // The first run starts only after the window is first displayed, so the user sees the
            // form before any network work begins.
            Shown += delegate { StartRun(); };
            FormClosing += new FormClosingEventHandler(OnFormClosing);
        }

        private Button NewButton(string text)
        {
            return new Button { Text = text, AutoSize = true, MinimumSize = new Size(100, 34) };
        }

        /// <summary>
        /// Async void so it can be attached directly to event handlers; it resets the UI to the
        /// checking state and then awaits the engine off the UI thread, which keeps the window
        /// responsive.
        /// </summary>
        private async void StartRun()
        {
            if (_running) { return; }

            _running = true;
            // Reset so that a retry does not keep the previous failure's code.
            ExitCode = 1;
            _retryButton.Visible = false;
            _closeButton.Visible = false;
            _cancelButton.Visible = true;
            _cancelButton.Enabled = true;
            _progressBar.Style = ProgressBarStyle.Marquee;
            _progressBar.MarqueeAnimationSpeed = 30;
            _detailLabel.Text = String.Empty;
            _stageLabel.ForeColor = SystemColors.ControlText;
            _stageLabel.Text = "בודק את הגרסה העדכנית ביותר...";
            _cancellation = new CancellationTokenSource();

            // Built here on the UI thread, so Progress captures that synchronization context and
            // UpdateProgress runs on the UI thread even though reports come from the worker.
            var progress = new Progress<BootstrapProgressInfo>(UpdateProgress);
            try
            {
                // Run executes on the thread pool, and a BootstrapFailure thrown there surfaces
                // again at this await and lands in the catch below.
                var result = await Task.Run(delegate { return _engine.Run(true, progress, _cancellation.Token); });
                ExitCode = 0;
                _stageLabel.ForeColor = Color.FromArgb(21, 103, 95);
                _stageLabel.Text = "ההתקנה הסתיימה בהצלחה.";
                _detailLabel.Text = "גרסה " + result.Release.Version;
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = 100;
                _cancelButton.Visible = false;
                _closeButton.Visible = true;
            }
            catch (BootstrapFailure failure)
            {
                // Both cancellation codes map to 2; for example, UAC_CANCELLED gives 2, while any
                // other failure code gives 1.
                ExitCode = failure.Code == "CANCELLED" || failure.Code == "UAC_CANCELLED" ? 2 : 1;
                _stageLabel.ForeColor = Color.FromArgb(150, 35, 35);
                _stageLabel.Text = failure.UserMessageHebrew;
                _detailLabel.Text = "קוד תמיכה: " + failure.Code;
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = 0;
                _cancelButton.Visible = false;
                // Retry is offered only for failures the user did not choose; Close is always
                // shown.
                _retryButton.Visible = failure.Code != "UAC_CANCELLED" && failure.Code != "CANCELLED";
                _closeButton.Visible = true;
            }
            finally
            {
                // Runs on success and on failure alike, clearing _running so that Retry and
                // closing the window work again.
                _running = false;
                if (_cancellation != null)
                {
                    _cancellation.Dispose();
                    _cancellation = null;
                }
            }
        }

        private void UpdateProgress(BootstrapProgressInfo info)
        {
            // Progress posts reports asynchronously, so one can arrive after the window is
            // disposed; such reports are dropped.
            if (IsDisposed) { return; }
            if (info.Stage == BootstrapStage.CheckingRegistry)
            {
                _stageLabel.Text = "בודק את הגרסה העדכנית ביותר...";
                _progressBar.Style = ProgressBarStyle.Marquee;
            }
            else if (info.Stage == BootstrapStage.Downloading)
            {
                _stageLabel.Text = "מוריד את גרסה " + info.Version + "...";
                _progressBar.Style = ProgressBarStyle.Continuous;
                // Capped at 100 in case more bytes arrive than announced, and 0 when the total is
                // zero or unknown; for example, 52,428,800 of 104,857,600 bytes gives 50.
                _progressBar.Value = info.TotalBytes > 0 ? (int)Math.Min(100, info.DownloadedBytes * 100 / info.TotalBytes) : 0;
                _detailLabel.Text = FormatMegabytes(info.DownloadedBytes) + " / " + FormatMegabytes(info.TotalBytes);
            }
            else if (info.Stage == BootstrapStage.Verifying)
            {
                _stageLabel.Text = "מאמת את קובץ ההתקנה...";
                _detailLabel.Text = "גרסה " + info.Version;
                _progressBar.Value = 100;
            }
            else if (info.Stage == BootstrapStage.LaunchingInstaller)
            {
                _stageLabel.Text = "מפעיל התקנה...";
                // Disabling cancel here also makes OnFormClosing stop requesting cancellation,
                // while it still refuses to close the window.
                _cancelButton.Enabled = false;
            }
            else if (info.Stage == BootstrapStage.WaitingForInstaller)
            {
                _stageLabel.Text = "ממתין לסיום ההתקנה...";
                _cancelButton.Enabled = false;
            }
        }

        private static String FormatMegabytes(Int64 bytes)
        {
            // Uses binary megabytes of 1,048,576 bytes with one decimal; for example, 157,286,400
            // bytes shows as 150.0 MB.
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        private static Image LoadLogo()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RentanixLogo.png"))
            {
                // A missing resource leaves the logo empty rather than failing the form.
                if (stream == null) { return null; }
                // Copies the image into a new Bitmap because Image.FromStream needs its stream
                // kept open for the image's lifetime, and the using blocks close that stream.
                using (Image source = Image.FromStream(stream)) { return new Bitmap(source); }
            }
        }

        private void OnFormClosing(Object sender, FormClosingEventArgs eventArgs)
        {
            // Closing is allowed freely when no run is active.
            if (!_running) { return; }
            // During a run, a close attempt requests cancellation if cancel is still enabled, but
            // the close itself is always refused; the user leaves through Close after the run
            // ends.
            if (_cancelButton.Enabled && _cancellation != null) { _cancellation.Cancel(); }
            eventArgs.Cancel = true;
        }
    }
}
