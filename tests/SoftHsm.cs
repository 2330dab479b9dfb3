/*
 * Builds a throwaway SoftHSM2 token so that Pkcs11Service can run without hardware. CreateToken
 * writes a config that points at a new token folder and sets SOFTHSM2_CONF to it. It initialises
 * the first slot and sets the user PIN as security officer, then imports the certificate's RSA key
 * and the certificate. It is called before Pkcs11Service loads the module, so the module reads
 * this config and finds the new token.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImzaClient.Tests;

/// <summary>
/// SoftHSM2 (Debian's softhsm2) stands in for the smart card: a token in a temporary folder that
/// holds a certificate and its RSA private key under one CKA_ID.
/// </summary>
public static class SoftHsm
{
    public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    public const string Pin = "1234";

    /// <summary>
    /// Pkcs11Interop asks for libdl, which Debian 12 has only as libdl.so.2.
    /// </summary>
    [ModuleInitializer]
    internal static void MapLibdl() => NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
        (name, _, _) => name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);

    /// <summary>
    /// SOFTHSM2_CONF is set through the C library's setenv because .NET's
    /// Environment.SetEnvironmentVariable on Unix changes only the runtime's own copy, while the
    /// native module reads the process environment.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public static void CreateToken(X509Certificate2 cert)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "tokens"));
        File.WriteAllText(Path.Combine(folder, "softhsm2.conf"), $"directories.tokendir = {folder}/tokens\n");
        setenv("SOFTHSM2_CONF", Path.Combine(folder, "softhsm2.conf"), 1);

        var factories = new Pkcs11InteropFactories();
        using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Module, AppType.MultiThreaded);
        // Takes the first slot listed with or without a token and gives it a token whose
        // security-officer PIN is '5678'.
        var slot = library.GetSlotList(SlotsType.WithOrWithoutTokenPresent)[0];
        slot.InitToken("5678", "Test Kart");
        // PKCS#11 lets only the security officer, logged in to a read-write session, set the user
        // PIN. That session is closed before the user logs in.
        using (var soSession = slot.OpenSession(SessionType.ReadWrite))
        {
            soSession.Login(CKU.CKU_SO, "5678");
            soSession.InitPin(Pin);
        }

        using var session = slot.OpenSession(SessionType.ReadWrite);
        session.Login(CKU.CKU_USER, Pin);
        // Exports the full RSA parameters, including D, P, Q, DP, DQ and InverseQ, which map one
        // to one onto the private-key attributes below. This needs a certificate that carries its
        // key, as CreateCertificate's do.
        var key = cert.GetRSAPrivateKey()!.ExportParameters(true);
        var attributes = factories.ObjectAttributeFactory;
        // Pkcs11Service.Login pairs a certificate with its key by this shared CKA_ID.
        byte[] id = { 0x01 };
        session.CreateObject(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
            attributes.Create(CKA.CKA_TOKEN, true), attributes.Create(CKA.CKA_PRIVATE, true),
            attributes.Create(CKA.CKA_SIGN, true), attributes.Create(CKA.CKA_ID, id),
            attributes.Create(CKA.CKA_MODULUS, key.Modulus), attributes.Create(CKA.CKA_PUBLIC_EXPONENT, key.Exponent),
            attributes.Create(CKA.CKA_PRIVATE_EXPONENT, key.D), attributes.Create(CKA.CKA_PRIME_1, key.P),
            attributes.Create(CKA.CKA_PRIME_2, key.Q), attributes.Create(CKA.CKA_EXPONENT_1, key.DP),
            attributes.Create(CKA.CKA_EXPONENT_2, key.DQ), attributes.Create(CKA.CKA_COEFFICIENT, key.InverseQ)
        });
        session.CreateObject(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), attributes.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
            attributes.Create(CKA.CKA_TOKEN, true), attributes.Create(CKA.CKA_ID, id),
            attributes.Create(CKA.CKA_VALUE, cert.RawData), attributes.Create(CKA.CKA_SUBJECT, cert.SubjectName.RawData)
        });
        session.Logout();
    }
}
