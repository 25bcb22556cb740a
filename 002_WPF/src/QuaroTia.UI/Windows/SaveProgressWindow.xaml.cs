/*
 * Shows progress for a save run and collects the user's cancel and overwrite decisions.
 * UpdateProgress and MarkComplete can be called from any thread because they marshal onto the UI
 * thread with Dispatcher.Invoke. UpdateOverall, UpdatePerFile and AskOverwrite touch controls
 * directly, so they must be called on the UI thread. The cancel button's text acts as state: once
 * it reads "Close", clicking it closes the window; before that, a click only sets CancelRequested,
 * which the saving code has to poll. _isClosed turns later updates into no-ops, and Reset prepares
 * the window for another run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaroTia.Core.Services;

namespace QuaroTia.UI.Windows
{
    public partial class SaveProgressWindow : Window
    {
        /// <summary>
        /// Set only by the Cancel button and cleared by Reset; nothing in this class stops the work
        /// itself.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Set by the Closed handler and by OnClosed, and checked before every control update so
        /// that nothing touches a window that has already closed.
        /// </summary>
        private bool _isClosed;
        public bool CancelRequested => _cancelRequested;

        /// <summary>An "…all" answer to AskOverwrite that holds for the rest of this save.</summary>
        public OverwriteChoice RememberedChoice { get; set; } = OverwriteChoice.None;

        public SaveProgressWindow()
        {
            InitializeComponent();
            // Resizing changes ActualWidth and ActualHeight, so the template's clip rectangle is
            // recomputed on load and on every size change.
            SizeChanged += (s, e) => UpdateProgressBarClips();
            Loaded += (s, e) => UpdateProgressBarClips();
            Closed += (s, e) => { _isClosed = true; };
        }

        private void UpdateProgressBarClips()
        {
            if (_isClosed) return;
            UpdateClip(this.MainProgressBar);
            UpdateClip(this.FileProgressBar);
        }

        /// <summary>
        /// If the bar's template has no "PART_TrackClip" element, or it is not a RectangleGeometry,
        /// this does nothing.
        /// </summary>
        private static void UpdateClip(ProgressBar bar)
        {
            if (bar == null) return;
            var clip = bar.Template?.FindName("PART_TrackClip", bar) as System.Windows.Media.RectangleGeometry;
            if (clip != null)
            {
                clip.Rect = new Rect(0, 0, bar.ActualWidth, bar.ActualHeight);
            }
        }

        /// <summary>
        /// Update the dialog with the latest recovery progress.
        /// May be called from a background thread, so dispatch to the UI thread.
        /// </summary>
        public void UpdateProgress(RecoveryProgress p)
        {
            // Checking before Invoke avoids a blocking call into a dispatcher that is shutting
            // down. The check is repeated inside the lambda because the window can close between
            // the two checks.
            if (_isClosed || Dispatcher.HasShutdownStarted) return;

            Dispatcher.Invoke(() =>
            {
                if (_isClosed) return;
                if (p == null) return;

                // — File counter —
                if (p.TotalFiles > 0)
                    TxtFileCounter.Text = $"File {p.CurrentFileIndex} of {p.TotalFiles}";
                else if (p.TotalCount > 0)
                    TxtFileCounter.Text = $"File {p.CurrentFileIndex} of {p.TotalCount}";

                // — Main progress bar —
                int pct = Math.Min(100, Math.Max(0,
                    p.PercentComplete > 0 ? p.PercentComplete : p.Percent));
                // pct uses PercentComplete when it is positive, otherwise Percent, clamped to
                // 0..100; for example, PercentComplete 0 and Percent 130 give 100.
                MainProgressBar.Value = pct;
                TxtPercent.Text = $"{pct}%";

                // — Current file name —
                TxtCurrentFile.Text = p.CurrentFile ?? "";

                // — Status text —
                TxtStatus.Text = p.Status ?? "";

                // — Recovered / Failed counts —
                if (p.RecoveredCount > 0 || p.FailedCount > 0)
                {
                    // Both counts are written only when at least one is nonzero, so a 0/0 update
                    // leaves the previous figures on screen.
                    TxtRecoveredCount.Text = p.RecoveredCount.ToString();
                    TxtFailedCount.Text    = p.FailedCount.ToString();
                }

                // — Per-file mini bar —
                if (p.TotalFiles > 0)
                {
                    // Treats CurrentFileIndex as 1-based and maps the overall percent into this
                    // file's slice. For example, with TotalFiles 4 and index 2, the slice is
                    // 25..50, so pct 40 gives (40-25)/25*100 = 60 on the mini bar.
                    double fileStart = (p.CurrentFileIndex - 1) / (double)p.TotalFiles * 100;
                    double fileEnd   = p.CurrentFileIndex       / (double)p.TotalFiles * 100;
                    double fileRange = fileEnd - fileStart;
                    double fileLocal = fileRange > 0 ? ((pct - fileStart) / fileRange * 100) : 0;
                    FileProgressBar.Value = Math.Min(100, Math.Max(0, fileLocal));
                }

                // — Completion handling —
                if (pct >= 100 ||
                    (p.Status != null && (p.Status.Contains("✓") || p.Status.Contains("Complete") || p.Status.Contains("Success"))))
                {
                    // Changing the text to "Close" switches BtnCancel_Click from requesting a
                    // cancel to closing the window.
                    this.BtnCancel.Content = "Close";
                    this.BtnCancel.IsEnabled = true;
                    this.SpinnerEllipse.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>Show which of the ticked files is being saved.</summary>
        public void UpdateOverall(int index, int total, string name)
        {
            if (_isClosed) return;
            // index is 0-based and the division is an integer one: index 2 of 5 gives 40% and the
            // text "File 3 of 5". A total of 0 gives 0%.
            int pct = total > 0 ? index * 100 / total : 0;
            TxtFileCounter.Text = $"File {index + 1} of {total}";
            MainProgressBar.Value = pct;
            TxtPercent.Text = $"{pct}%";
            TxtCurrentFile.Text = name ?? "";
        }

        /// <summary>Progress within the current file: percent, or else done of total.</summary>
        public void UpdatePerFile(int done, int total, string name, int percent = -1)
        {
            if (_isClosed) return;
            // A negative percent, such as the default -1, falls back to done/total; for example, 3
            // of 12 gives 25. Math.Max keeps a total of 0 from dividing by zero.
            FileProgressBar.Value = percent >= 0 ? percent : done * 100.0 / Math.Max(1, total);
            TxtCurrentFile.Text = name ?? "";
        }

        /// <summary>Ask what to do with a file that already exists at the destination.</summary>
        public OverwriteChoice AskOverwrite(string name)
        {
            // Cancel is the default, so closing the dialog with its title-bar button also returns
            // Cancel.
            var choice = OverwriteChoice.Cancel;
            var dlg = new Window
            {
                Title = "File already exists", Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            foreach (var (label, value) in new[] {
                ("Overwrite", OverwriteChoice.Overwrite), ("Overwrite all", OverwriteChoice.OverwriteAll),
                ("Skip", OverwriteChoice.Skip), ("Skip all", OverwriteChoice.SkipAll),
                ("Rename", OverwriteChoice.Rename), ("Cancel", OverwriteChoice.Cancel) })
            {
                var btn = new Button { Content = label, MinWidth = 90, Margin = new Thickness(0, 0, 6, 0) };
                // Each handler captures its own value from the deconstructed tuple and closes the
                // dialog, which lets ShowDialog return.
                btn.Click += (s, e) => { choice = value; dlg.Close(); };
                buttons.Children.Add(btn);
            }
            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock { Text = $"\"{name}\" already exists in the destination folder.", TextWrapping = TextWrapping.Wrap, MaxWidth = 560 });
            stack.Children.Add(buttons);
            dlg.Content = stack;
            // Blocks until one of the buttons or the window's close button dismisses the dialog.
            dlg.ShowDialog();
            return choice;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed && !_isClosed)
                DragMove();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isClosed) return;
            // The button's text doubles as the completed state set by UpdateProgress and
            // MarkComplete.
            if (this.BtnCancel.Content.ToString() == "Close")
            {
                Close();
                return;
            }
            // Only flags the request; the button is disabled so repeated clicks do nothing until
            // Reset enables it again.
            _cancelRequested = true;
            this.BtnCancel.IsEnabled = false;
            this.BtnCancel.Content = "Cancelling…";
            this.TxtStatus.Text = "Cancelling — finishing current file…";
        }

        /// <summary>
        /// Mark recovery as finished — change button to "Close".
        /// </summary>
        public void MarkComplete(string message)
        {
            // Uses the same two-step closed check as UpdateProgress, and forces 100% regardless of
            // the last progress report.
            if (_isClosed || Dispatcher.HasShutdownStarted) return;
            Dispatcher.Invoke(() =>
            {
                if (_isClosed) return;
                MainProgressBar.Value = 100;
                TxtPercent.Text = "100%";
                TxtStatus.Text = message;
                BtnCancel.Content = "Close";
                BtnCancel.IsEnabled = true;
                SpinnerEllipse.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>Reset for the next save run.</summary>
        public void Reset()
        {
            if (_isClosed) return;
            // Runs synchronously on the UI thread and clears the cancel flag, so a new run does
            // not inherit an earlier request.
            Dispatcher.Invoke(() =>
            {
                if (_isClosed) return;
                _cancelRequested = false;
                MainProgressBar.Value = 0;
                FileProgressBar.Value = 0;
                TxtPercent.Text = "0%";
                TxtFileCounter.Text = "File 0 of 0";
                TxtCurrentFile.Text = "";
                TxtStatus.Text = "Starting recovery...";
                TxtRecoveredCount.Text = "0";
                TxtFailedCount.Text = "0";
                BtnCancel.Content = "Cancel";
                BtnCancel.IsEnabled = true;
                SpinnerEllipse.Visibility = Visibility.Visible;
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flag is set before base.OnClosed raises Closed, so the Closed handler finds it
            // already true.
            _isClosed = true;
            base.OnClosed(e);
        }
    }

    /// <summary>
    /// None means no "…all" answer has been given yet during this save.
    /// </summary>
    public enum OverwriteChoice { None, Overwrite, OverwriteAll, Skip, SkipAll, Rename, Cancel }
}
