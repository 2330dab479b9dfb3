/*
 * Shows the passed-in certificates as a list for the user to pick one. Rows are built in the same
 * order as the list, so the list box's selected index also indexes _certs. OK or a double-click
 * stores that certificate in SelectedCert and closes the dialog with a true result.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace EImzaClient.Dialogs
{
    public partial class CertSelectDialog : Window
    {
        private readonly List<X509Certificate2> _certs;

        public X509Certificate2? SelectedCert { get; private set; }

        public CertSelectDialog(List<X509Certificate2> certs)
        {
            InitializeComponent();
            _certs = certs;

            // Each row is an anonymous object: Display holds the subject's simple name, and Detail
            // holds the issuer's simple name plus the NotBefore–NotAfter dates as dd.MM.yyyy.
            CertListBox.ItemsSource = certs.Select(c => new
            {
                Display = c.GetNameInfo(X509NameType.SimpleName, false),
                Detail  = $"CA: {c.GetNameInfo(X509NameType.SimpleName, true)}  |  " +
                          $"Geçerli: {c.NotBefore:dd.MM.yyyy} – {c.NotAfter:dd.MM.yyyy}"
            }).ToList();
        }

        private void CertListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => OkBtn.IsEnabled = CertListBox.SelectedIndex >= 0;

        private void CertListBox_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click with no row selected does nothing; otherwise it behaves like OK.
            if (CertListBox.SelectedIndex >= 0) OkBtn_Click(sender, e);
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // SelectionChanged enables OK only while a row is selected.
            SelectedCert = _certs[CertListBox.SelectedIndex];
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
