using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EImzaClient.Dialogs;
using EImzaClient.Models;
using EImzaClient.Services;
using Net.Pkcs11Interop.Common;

namespace EImzaClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bilinen akıllı kart sürücülerinin PKCS#11 modülleri.
        /// </summary>
        private static readonly string[] Pkcs11Modules = { "akisp11.dll", "etpkcs11.dll", "asepkcs.dll" };

        private readonly ObservableCollection<BelgeListeItem> _items = new();
        private readonly ObservableCollection<LogEntry> _log = new();
        /// <summary>
        /// Only ApplyConfig starts the timer, so polling begins after the Loaded handler has loaded
        /// the settings.
        /// </summary>
        private readonly DispatcherTimer _timer = new();
        private AppConfig _config = new();
        private HttpClient? _httpClient;
        /// <summary>
        /// Marked null! because ApplyConfig sets both fields in the Loaded handler before the first
        /// refresh.
        /// </summary>
        private EImzaApiClient _api = null!;
        private CertificateService _certificateService = null!;

        public MainWindow()
        {
            InitializeComponent();
            RequestList.ItemsSource = _items;
            LogList.ItemsSource = _log;
            _timer.Tick += async (_, _) => await RefreshAsync();
            Loaded += async (_, _) =>
            {
                // The order matters: the settings build the API client, the list is filled, and
                // only then is the start-up link looked up in that list.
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
            // The API client and certificate service are rebuilt below, so neither keeps using the
            // disposed HttpClient.
            _httpClient?.Dispose();
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(config.HttpTimeoutSeconds) };
            // Güvenilir CA listesi de sunucudan anahtarla alınır
            _httpClient.DefaultRequestHeaders.Add("X-Api-Key", config.ApiKey);
            _api = new EImzaApiClient(_httpClient, config.EImzaBaseUrl, config.ApiKey);
            _certificateService = new CertificateService(_httpClient);
            _timer.Interval = TimeSpan.FromSeconds(config.PollingIntervalSeconds);
            _timer.Start();
        }

        /// <summary>
        /// Inserting at index 0 keeps the newest entry at the top of the log.
        /// </summary>
        private void Log(string message, Brush color)
            => _log.Insert(0, new LogEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Message = message, DotColor = color });

        private async Task RefreshAsync()
        {
            try
            {
                // The selected id is saved because Clear below drops the selected item.
                var selectedId = (RequestList.SelectedItem as BelgeListeItem)?.Request.RequestId;
                var requests = await _api.GetPendingRequestsAsync();
                // The list is cleared only after the fetch succeeds, so a failed poll leaves the
                // old entries in place.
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
            // Refreshes first, so a request created since the last poll can still be found.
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

        /// <summary>
        /// Belgeyi alır, imza sertifikasını seçer (önce PKCS#11 kart, yoksa Windows deposu), CA'sını
        /// denetler, CAdES imzalar ve imzayı sunucuya yükler.
        /// </summary>
        private async Task SignAsync(BelgeListeItem item)
        {
            // Declared outside the try so that the finally block can dispose the card session on
            // every path, including cancellation.
            Pkcs11Service? card = null;
            try
            {
                Log($"{item.IslemKodu} imzalanıyor…", Brushes.Gray);
                var document = await _api.GetDocumentAsync(item.Request.RequestId);

                // Returns null when no listed module opens; the PIN loop is then skipped and
                // certificates come from the certificate service.
                card = OpenCard();
                var cardCerts = new List<Pkcs11CardInfo>();
                // Asks for the PIN again until login succeeds or the user cancels. Only
                // CKR_PIN_INCORRECT leads to a retry with a message; any other card error goes to
                // the outer catch.
                for (string? message = null; card != null;)
                {
                    var pinDialog = new PinDialog(message) { Owner = this };
                    if (pinDialog.ShowDialog() != true)
                    {
                        Log("PIN girişi iptal edildi.", Brushes.Orange);
                        return;
                    }
                    try
                    {
                        cardCerts = card.Login(pinDialog.Pin);
                        break;
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_INCORRECT)
                    {
                        Log("PIN hatalı.", Brushes.Orange);
                        message = "PIN hatalı. Lütfen tekrar deneyin.";
                    }
                }
                // If a card is open, only its certificates are used, even when the list is empty.
                var certs = card != null
                    ? cardCerts.Select(c => c.Certificate).ToList()
                    : _certificateService.GetSmartCardCertificates();

                if (certs.Count == 0)
                {
                    Log("İmza sertifikası bulunamadı.", Brushes.Red);
                    return;
                }
                var cert = certs[0];
                // A single certificate is used without showing the selection dialog.
                if (certs.Count > 1)
                {
                    var certDialog = new CertSelectDialog(certs) { Owner = this };
                    if (certDialog.ShowDialog() != true)
                    {
                        Log("Sertifika seçimi iptal edildi.", Brushes.Orange);
                        return;
                    }
                    cert = certDialog.SelectedCert!;
                }

                if (!_config.SkipCaValidation)
                {
                    // The hash list is fetched again for each signing.
                    var trusted = await _certificateService.FetchTrustedCaHashesAsync(_config.TrustedCaHashListUrl);
                    if (!_certificateService.IsCertificateTrusted(cert, trusted))
                    {
                        Log($"Sertifikanın CA'sı güvenilir listede değil: {cert.Issuer}", Brushes.Red);
                        return;
                    }
                }

                // == compares references on certificates, so a match is found only for an object
                // taken from cardCerts; a certificate from the service gives null and uses the
                // overload without a callback.
                var cardCert = cardCerts.FirstOrDefault(c => c.Certificate == cert);
                var signer = new CadesSigningService();
                var signature = cardCert != null
                    ? signer.Sign(document, cert, data => Pkcs11Service.Sign(cardCert, data))
                    : signer.Sign(document, cert);

                await _api.UploadSignatureAsync(item.Request.RequestId, signature);
                Log($"{item.IslemKodu} imzalandı ve gönderildi.", Brushes.Green);
                // Refreshes so the list shows the requests still pending after this upload.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                Log($"{item.IslemKodu} imzalanamadı: {ex.Message}", Brushes.Red);
            }
            finally
            {
                card?.Dispose();
            }
        }

        /// <summary>
        /// Bilinen kart sürücülerinden ilk yüklenen ve kartı takılı olanı açar; yoksa null.
        /// </summary>
        private static Pkcs11Service? OpenCard()
        {
            // The array order decides which driver is tried first.
            foreach (var module in Pkcs11Modules)
            {
                // A constructor that throws counts as "driver missing or no card", and the next
                // module is tried.
                try { return new Pkcs11Service(module); }
                catch (Exception) { /* sürücü yok ya da kart takılı değil */ }
            }
            return null;
        }

        /// <summary>
        /// RefreshAsync catches its own errors, so this async void handler never throws.
        /// </summary>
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
            // Settings are saved before they are applied, so the next start loads the same values.
            dialog.Config.Save();
            ApplyConfig(dialog.Config);
            Log("Ayarlar kaydedildi ve uygulandı.", Brushes.Green);
            await RefreshAsync();
        }
    }

    /// <summary>
    /// One row of the log list; Time holds only hours, minutes and seconds.
    /// </summary>
    public class LogEntry
    {
        public string Time    { get; set; } = "";
        public string Message { get; set; } = "";
        public Brush DotColor { get; set; } = Brushes.Gray;
    }
}
