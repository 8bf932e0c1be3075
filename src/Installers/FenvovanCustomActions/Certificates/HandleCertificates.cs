using System;
using System.Linq;
using Fenvovan.LORRERIX.Installers.Common;
using Newtonsoft.Json;

namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.Certificates
{
    /// <summary>
    /// Fetches the client certificate that the certificate service issues for an installation token.
    /// </summary>
    public class HandleCertificates
    {
        public Tuple<RestClient.ConnectivityStatus, CertificateData> ProcessCertificates(string token)
        {
            var baseUrl = Environment.GetEnvironmentVariable("LORRERIX_MIC_URL");
            var response = RestClient.Get(baseUrl + "certificates?token=" + Uri.EscapeDataString(token));
            var certificateData = response.Item1 == RestClient.ConnectivityStatus.OK
                ? JsonConvert.DeserializeObject<CertificateData>(response.Item2)
                : null;
            return Tuple.Create(response.Item1, certificateData);
        }
    }

    /// <summary>
    /// A certificate (DER), its private key (PKCS#8 DER) and the data server it is for.
    /// </summary>
    public class CertificateData
    {
        public byte[] Certificate { get; set; }
        public byte[] PrivateKey { get; set; }
        public string DataEndpoint { get; set; }

        /// <summary>
        /// The certificate and the private key as PEM.
        /// </summary>
        public Tuple<string, string> AsPemString()
        {
            return Tuple.Create(ToPem("CERTIFICATE", Certificate), ToPem("PRIVATE KEY", PrivateKey));
        }

        private static string ToPem(string label, byte[] der)
        {
            var base64 = Convert.ToBase64String(der);
            var lines = Enumerable.Range(0, (base64.Length + 63) / 64)
                .Select(i => base64.Substring(i * 64, Math.Min(64, base64.Length - i * 64)));
            return $"-----BEGIN {label}-----\n{string.Join("\n", lines)}\n-----END {label}-----\n";
        }
    }
}
