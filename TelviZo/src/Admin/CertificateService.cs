/*
 * Loads a certificate from a file and adds it to each named store under one location, logging each
 * addition and returning the thumbprint.
 */
using System.Security.Cryptography.X509Certificates;
using TelviZo.Logging;

namespace TelviZo.Admin
{
    /// <summary>Installs a certificate file into certificate stores.</summary>
    public sealed class CertificateService
    {
        private readonly ILog _log;

        public CertificateService(ILog log) { _log = log; }

        /// <summary>Adds the certificate to each store and returns its thumbprint.</summary>
        public string Install(string certPath, StoreName[] stores, StoreLocation location)
        {
            // The file is read before any store is opened, so a bad path or format throws with
            // nothing installed.
            var cert = new X509Certificate2(certPath);
            foreach (var name in stores)
            {
                var store = new X509Store(name, location);
                // Close runs even when Add throws; the exception still escapes, and stores earlier
                // in the array stay changed.
                try
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                }
                finally { store.Close(); }
                _log?.Info($"Certificate {cert.Thumbprint} installed into {location}\\{name}.");
            }
            return cert.Thumbprint;
        }
    }
}
