// Stand-in for CAPICOM, the Windows COM library of certificates: only what StartService.GetCertificate calls.
using System;
using System.Security.Cryptography;

namespace CAPICOM
{
    public class Certificate
    {
        public string Thumbprint { get; private set; }

        // base64Cert: the DER certificate as base64; the thumbprint is its SHA-1 in upper-case hex.
        public void Import(string base64Cert)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                Thumbprint = BitConverter.ToString(sha1.ComputeHash(Convert.FromBase64String(base64Cert))).Replace("-", "");
            }
        }
    }
}
