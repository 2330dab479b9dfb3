using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EImzaClient.Dialogs;
using EImzaClient.Models;
using EImzaClient.Services;

namespace EImzaClient
{
    public partial class MainWindow : Window
    {
        private readonly ObservableCollection<BelgeListeItem> _items = new();
        private readonly ObservableCollection<LogEntry> _log = new();
        private readonly DispatcherTimer _timer = new();
        private AppConfig _config = new();
        private HttpClient? _httpClient;
        private EImzaApiClient _api = null!;

        public MainWindow()
        {
            InitializeComponent();
            RequestList.ItemsSource = _items;
            LogList.ItemsSource = _log;
            _timer.Tick += async (_, _) => await RefreshAsync();
            Loaded += async (_, _) =>
            {
                ApplyConfig(AppConfig.Load());
                await RefreshAsync();
                if (App.PendingUri != null) HandleProtocolUri(App.PendingUri);
            };
        }

        /// <summary>
        /// Ayarları istemciye ve zamanlayıcıya hemen uygular.
        /// </summary>
        private void ApplyConfig(AppConfig config)
        {
            _config = config;
            _httpClient?.Dispose();
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(config.HttpTimeoutSeconds) };
            _api = new EImzaApiClient(_httpClient, config.EImzaBaseUrl, config.ApiKey);
            _timer.Interval = TimeSpan.FromSeconds(config.PollingIntervalSeconds);
            _timer.Start();
        }

        private void Log(string message, Brush color)
            => _log.Insert(0, new LogEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Message = message, DotColor = color });

        private async Task RefreshAsync()
        {
            try
            {
                var selectedId = (RequestList.SelectedItem as BelgeListeItem)?.Request.RequestId;
                var requests = await _api.GetPendingRequestsAsync();
                _items.Clear();
                foreach (var request in requests) _items.Add(new BelgeListeItem(request));
                // Seçim yenilemeden sonra da aynı istekte kalır
                RequestList.SelectedItem = _items.FirstOrDefault(i => i.Request.RequestId == selectedId);
            }
            catch (Exception ex)
            {
                Log($"İstek listesi alınamadı: {ex.Message}", Brushes.Red);
            }
        }

        /// <summary>
        /// eimza://sign/&lt;requestId&gt; bağlantısı: listeyi yeniler, isteği seçer ve imzalar.
        /// </summary>
        public async void HandleProtocolUri(string uri)
        {
            const string prefix = "eimza://sign/";
            if (!uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                Log($"Tanınmayan bağlantı: {uri}", Brushes.Orange);
                return;
            }
            var requestId = uri.Substring(prefix.Length).Trim('/');
            await RefreshAsync();
            var item = _items.FirstOrDefault(i => i.Request.RequestId == requestId);
            if (item == null)
            {
                Log($"İmza isteği bulunamadı: {requestId}", Brushes.Orange);
                return;
            }
            RequestList.SelectedItem = item;
            await SignAsync(item);
        }

        private async Task SignAsync(BelgeListeItem item)
        {
            Log($"{item.IslemKodu} seçildi; imzalama henüz yok.", Brushes.Orange);
            await Task.CompletedTask;
        }

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void SignBtn_Click(object sender, RoutedEventArgs e)
        {
            if (RequestList.SelectedItem is BelgeListeItem item) await SignAsync(item);
            else Log("Önce listeden bir istek seçin.", Brushes.Orange);
        }

        private async void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SettingsDialog(_config) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            dialog.Config.Save();
            ApplyConfig(dialog.Config);
            Log("Ayarlar kaydedildi ve uygulandı.", Brushes.Green);
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Defaults keep bound text and dot colour from being null.
    /// </summary>
    public class LogEntry
    {
        public string Time    { get; set; } = "";
        public string Message { get; set; } = "";
        public Brush DotColor { get; set; } = Brushes.Gray;
    }
}
