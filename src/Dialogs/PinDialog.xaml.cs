/*
 * Asks for a PIN in a password box, with an optional custom subtitle. The PIN is exposed through
 * Pin only after OK, so Pin stays empty on cancel.
 */
using System.Windows;

namespace EImzaClient.Dialogs
{
    public partial class PinDialog : Window
    {
        public string Pin { get; private set; } = "";

        public PinDialog(string? message = null)
        {
            InitializeComponent();
            if (message != null) SubtitleText.Text = message;
            // Focus waits for Loaded so the user can type the PIN as soon as the window appears.
            this.Loaded += (_, _) => PinBox.Focus();
        }

        private void PinBox_Changed(object sender, RoutedEventArgs e)
            => OkBtn.IsEnabled = PinBox.Password.Length > 0;

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Pin = PinBox.Password;
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
