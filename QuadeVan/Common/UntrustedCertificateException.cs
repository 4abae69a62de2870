/*
 * An HttpRequestException for an untrusted certificate, keeping the certificate hash and a
 * tab-separated URL-and-hash string.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace QuadeVan.Common
{
    public class UntrustedCertificateException : HttpRequestException
    {
        public string certDetails;
        public string urlAndCertHash;
        public string serverShortURL;

        public UntrustedCertificateException(string url, X509Certificate theCert, string urlAndCertHash) : 
            base("Certificate is not trusted")
        {
            // Takes the text before the first tab, so "a\tb" yields "a", and with no tab the whole
            // string is kept.
            serverShortURL = urlAndCertHash.Split('\t')[0];
            certDetails = "Hash: " + theCert.GetCertHashString();
            this.urlAndCertHash = urlAndCertHash;
        }
    }
}
