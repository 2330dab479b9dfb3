/*
 * A plain holder that pairs a certificate with a PKCS#11 object handle and session; callers set
 * all three after construction.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImzaClient.Services
{
    public class Pkcs11CardInfo
    {
        public X509Certificate2 Certificate { get; set; } = null!;
        public IObjectHandle KeyHandle { get; set; } = null!;
        public ISession Session { get; set; } = null!;
    }
}
