/*
 * Edits a copy of the given configuration, so cancelling leaves the caller's object unchanged. The
 * constructor copies six settings into Config and shows four of them. HttpTimeoutSeconds and
 * TrustedCaHashListUrl are carried over without controls. Save checks and normalises the inputs
 * into Config, derives a CA hash list URL if none is set, and closes with a true result.
 */
using System.Windows;
using EImzaClient.Models;

namespace EImzaClient.Dialogs
{
    public partial class SettingsDialog : Window
    {
        public AppConfig Config { get; private set; }

        public SettingsDialog(AppConfig current)
        {
            InitializeComponent();
            Config = new AppConfig
            {
                EImzaBaseUrl          = current.EImzaBaseUrl,
                ApiKey                = current.ApiKey,
                PollingIntervalSeconds = current.PollingIntervalSeconds,
                HttpTimeoutSeconds    = current.HttpTimeoutSeconds,
                SkipCaValidation      = current.SkipCaValidation,
                TrustedCaHashListUrl  = current.TrustedCaHashListUrl
            };
            UrlBox.Text              = Config.EImzaBaseUrl;
            ApiKeyBox.Text           = Config.ApiKey;
            IntervalBox.Text         = Config.PollingIntervalSeconds.ToString();
            SkipCaBox.IsChecked      = Config.SkipCaValidation;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // A blank server address shows a warning and returns without a dialog result, so the
            // dialog stays open.
            if (string.IsNullOrWhiteSpace(UrlBox.Text))
            {
                MessageBox.Show("Sunucu adresi boş olamaz.", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Config.EImzaBaseUrl = UrlBox.Text.TrimEnd('/');
            Config.ApiKey = ApiKeyBox.Text.Trim();
            // Text that is not a number falls back to 5, and numbers below 1 are raised to 1; for
            // example, "0" or "-3" gives 1.
            Config.PollingIntervalSeconds = int.TryParse(IntervalBox.Text, out int interval) ? Math.Max(1, interval) : 5;
            Config.SkipCaValidation = SkipCaBox.IsChecked ?? false;
            // This only fills an empty value, so an existing list URL is not updated when the
            // server address changes.
            if (string.IsNullOrWhiteSpace(Config.TrustedCaHashListUrl))
                Config.TrustedCaHashListUrl = Config.EImzaBaseUrl + "/api/trusted-ca-hashes";
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
