/*
 * Modal styled dialog that is reached only through the static Show and Confirm calls, because the
 * constructor is private. Both go through Build, which creates the window, picks its owner, fills
 * in the title and message, and sets the icon and colours for the chosen Kind. Confirm then
 * relabels the primary button and shows the secondary one. ShowDialog blocks until a button
 * handler sets _dialogResult and closes the window, and only then does Confirm read that field.
 */
using System.Windows;
using System.Windows.Media;

namespace QuaroTia.UI.Windows
{
    public partial class QuaroTiaMessageBox : Window
    {
        public enum Kind { Information, Success, Warning, Error }

        /// <summary>
        /// This defaults to false, so closing the window any way other than the primary button
        /// makes Confirm return false.
        /// </summary>
        private bool _dialogResult;

        private QuaroTiaMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Show a styled info/warning/error dialog.
        /// </summary>
        public static void Show(string title, string message, Kind kind = Kind.Information, Window owner = null)
        {
            var dlg = Build(title, message, kind, confirmMode: false, owner);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Show a styled two-button (Cancel / Confirm) dialog.
        /// Returns true if user clicked Confirm.
        /// </summary>
        public static bool Confirm(string title, string message,
                                   string confirmLabel = "Confirm",
                                   Kind kind = Kind.Information,
                                   Window owner = null)
        {
            var dlg = Build(title, message, kind, confirmMode: true, owner);
            // Set after Build, so this label replaces whatever content the primary button had.
            dlg.BtnPrimary.Content = confirmLabel;
            dlg.BtnSecondary.Visibility = Visibility.Visible;
            dlg.ShowDialog();
            return dlg._dialogResult;
        }

        private static QuaroTiaMessageBox Build(string title, string message, Kind kind, bool confirmMode, Window owner)
        {
            // With no explicit owner, the application's main window is used. If there is no
            // current Application, Owner stays null.
            var dlg = new QuaroTiaMessageBox
            {
                Owner = owner ?? Application.Current?.MainWindow
            };

            dlg.TxtTitle.Text   = title;
            dlg.TxtMessage.Text = message;

            // Style based on kind
            switch (kind)
            {
                case Kind.Success:
                    dlg.IconCircle.Fill = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
                    dlg.IconText.Text = "✓";
                    dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                    // In confirm mode the primary button keeps its default background, whatever
                    // the kind.
                    if (!confirmMode)
                    {
                        dlg.BtnPrimary.Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                    }
                    break;

                case Kind.Warning:
                    dlg.IconCircle.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xE1));
                    dlg.IconText.Text = "⚠";
                    dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0x7F, 0x17));
                    if (!confirmMode)
                    {
                        dlg.BtnPrimary.Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x7F, 0x17));
                    }
                    break;

                case Kind.Error:
                    dlg.IconCircle.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE));
                    dlg.IconText.Text = "✕";
                    dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
                    if (!confirmMode)
                    {
                        dlg.BtnPrimary.Background = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
                    }
                    break;

                // Information, like any unlisted value, never recolours the primary button.
                default: // Information
                    dlg.IconCircle.Fill = new SolidColorBrush(Color.FromRgb(0xE3, 0xF2, 0xFD));
                    dlg.IconText.Text = "ℹ";
                    dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0));
                    break;
            }

            return dlg;
        }

        /// <summary>
        /// Each button records the answer before Close, so ShowDialog returns with _dialogResult
        /// already set.
        /// </summary>
        private void BtnPrimary_Click(object sender, RoutedEventArgs e)
        {
            _dialogResult = true;
            Close();
        }

        private void BtnSecondary_Click(object sender, RoutedEventArgs e)
        {
            _dialogResult = false;
            Close();
        }
    }
}
