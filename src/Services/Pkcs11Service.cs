using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImzaClient.Services;

/// <summary>
/// Akıllı karta, kart sürücüsünün PKCS#11 modülü üzerinden erişir: takılı karta PIN ile oturum
/// açar, sertifikaları özel anahtarlarıyla listeler ve oturumda imzalar. Dispose oturumu kapatır
/// ve modülü bırakır.
/// </summary>
public sealed class Pkcs11Service : IDisposable
{
    private readonly IPkcs11Library _library;
    private readonly ISlot _slot;
    private ISession? _session;

    /// <summary>
    /// Modülü yükler; modül yüklenemezse ya da takılı kart yoksa fırlatır.
    /// </summary>
    public Pkcs11Service(string libraryPath)
    {
        var factories = new Pkcs11InteropFactories();
        _library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        var slot = _library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
        if (slot == null)
        {
            _library.Dispose();
            throw new InvalidOperationException("Takılı akıllı kart bulunamadı.");
        }
        _slot = slot;
    }

    /// <summary>
    /// PIN ile oturum açar ve kartın, aynı CKA_ID ile özel anahtarı bulunan sertifikalarını döner.
    /// Yanlış PIN, RV'si CKR_PIN_INCORRECT olan Pkcs11Exception fırlatır.
    /// </summary>
    public List<Pkcs11CardInfo> Login(string pin)
    {
        CloseSession();
        _session = _slot.OpenSession(SessionType.ReadOnly);
        _session.Login(CKU.CKU_USER, pin);

        var attributes = _session.Factories.ObjectAttributeFactory;
        var result = new List<Pkcs11CardInfo>();
        foreach (var certHandle in _session.FindAllObjects(new List<IObjectAttribute>
                     { attributes.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) }))
        {
            var values = _session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
            var keyHandle = _session.FindAllObjects(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                attributes.Create(CKA.CKA_ID, values[1].GetValueAsByteArray())
            }).FirstOrDefault();
            if (keyHandle == null) continue;

            result.Add(new Pkcs11CardInfo
            {
                Certificate = X509CertificateLoader.LoadCertificate(values[0].GetValueAsByteArray()),
                KeyHandle = keyHandle,
                Session = _session
            });
        }
        return result;
    }

    /// <summary>
    /// Kartın oturumunda CKM_SHA256_RSA_PKCS ile imzalar (CadesSigningService.Sign'ın signFunc'ı).
    /// </summary>
    public static byte[] Sign(Pkcs11CardInfo card, byte[] data)
    {
        using var mechanism = card.Session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
        return card.Session.Sign(mechanism, card.KeyHandle, data);
    }

    private void CloseSession()
    {
        if (_session == null) return;
        // Yanlış PIN'den sonra oturum açık ama giriş yapılmamış olabilir
        try { _session.Logout(); } catch (Pkcs11Exception) { }
        _session.Dispose();
        _session = null;
    }

    public void Dispose()
    {
        CloseSession();
        _library.Dispose();
    }
}
