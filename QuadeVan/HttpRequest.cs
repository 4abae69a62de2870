/*
 * Builds and sends one HTTP request through its own HttpClient, cookie container and certificate
 * check. The BuildRequest overloads add the session cookie and base form fields, then go through
 * HttpRequestBuilder, where Url must come before Cookie. Build turns string data into content and
 * creates the client. During SendAsync the handler calls ValidateServerCertificate, which may
 * store an UntrustedCertificateException that SendAsync then throws in place of the transport
 * error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Models.Helpers;

namespace QuadeVan
{
    public class HttpRequest
    {
        private string _baseUrl;
        private HttpMethod _method;
        private string _mediaType;
        private string _stringContent;
        private HttpContent _httpContent;
        private HttpClient _httpClient;
        private CookieContainer _cookieContainer;
        private Dictionary<string, string> _headers;
        /// <summary>
        /// Set only when ValidateServerCertificate rejects a certificate.
        /// </summary>
        private UntrustedCertificateException _untrustedCert;

        private HttpRequest() {
            _headers = new Dictionary<string, string>();
            _cookieContainer = new CookieContainer();
        }

        public async Task<HttpResponseMessage> SendAsync(CancellationToken cancellationToken)
        {
            /* Use old SSL/TLS Protocols */
            ServicePointManager.Expect100Continue = false;
            // These static settings are process-wide and are reassigned on every send.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Create the request message
            HttpRequestMessage request = new HttpRequestMessage(_method, _baseUrl);
            request.Content = _httpContent;

            try {
                // Send the request & return the response
                return await _httpClient.SendAsync(request, cancellationToken);
            }
            catch(HttpRequestException ex) {
                // A rejected certificate surfaces as HttpRequestException, so the stored exception
                // with the certificate details is thrown instead.
                if(_untrustedCert != null)
                    throw _untrustedCert;

                throw ex;
            }
        }

        /// <summary>
        /// The handler passes the HttpRequestMessage as sender. When there are policy errors,
        /// CawContext.TrustedCertInfo must be exactly two tab-separated parts. The first must equal
        /// the host derived from the request, and the second must be the certificate hash or "*". A
        /// "*" entry accepts the first certificate seen and is rewritten to that hash, so later
        /// handshakes need the same certificate.
        /// </summary>
        private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert
            , System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            if (policyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;

            string[] certInfo = CawContext.TrustedCertInfo.Split('\t');
            string certHash = cert.GetCertHashString();
            string serverURL = Util.getURLWithoutPath(((HttpRequestMessage)sender).RequestUri.Host);

            if (certInfo.Length == 2 && certInfo[0] == serverURL)
            {
                if (certInfo[1] == certHash || certInfo[1] == "*")
                {
                    if (certInfo[1] == "*")
                        CawContext.TrustedCertInfo = serverURL + "\t" + certHash;
                    return true;
                }
            }
            // The third argument uses the same host-tab-hash format that TrustedCertInfo is
            // matched against.
            _untrustedCert = new UntrustedCertificateException(CawContext.ServerUrl, cert, serverURL + "\t" + certHash);

            return false;
        }

        public CookieCollection GetCookies()
        {
            // Needs _baseUrl to be an absolute URI; includes cookies set by responses, since the
            // handler shares this container.
            return _cookieContainer.GetCookies(new Uri(_baseUrl));
        }

        /// <summary>
        /// The session goes both into the container and into an explicit Cookie header; the header
        /// is added even when the session is empty.
        /// </summary>
        public static HttpRequest BuildRequest(string url, Dictionary<string, object> extras) {
            var cookie = new Cookie("FLSESSID", CawContext.Session);

            return Builder()
                .Url(url)
                .Method(HttpMethod.Post)
                .ContentType("application/x-www-form-urlencoded")
                .Data(RequestData.BuildRequestData(extras))
                .Cookie(cookie)
                .AddHeader("Cookie", cookie.Name + "=" + cookie.Value)
                .Build();
        }

        /// <summary>
        /// Adds the base fields to the caller's form in place. Data(MultipartFormDataContent) sets
        /// the content directly, so the urlencoded media type given here is not applied.
        /// </summary>
        public static HttpRequest BuildRequest(string url, MultipartFormDataContent formData)
        {
            var cookie = new Cookie("FLSESSID", CawContext.Session);
            RequestData rqd = RequestData.BuildRequestData(new Dictionary<string, object>());
            foreach (string k in rqd.RequestMap.Keys)
            {
                formData.Add(new StringContent(rqd.RequestMap[k].ToString()), k);
            }


            return Builder()
                .Url(url)
                .Method(HttpMethod.Post)
                .ContentType("application/x-www-form-urlencoded")
                .Data(formData)
                .Cookie(cookie)
                .AddHeader("Cookie", cookie.Name + "=" + cookie.Value)
                .Build();
        }

        public static HttpRequestBuilder Builder() { return new HttpRequestBuilder(); }

        public class HttpRequestBuilder {
            /// <summary>
            /// Calls after Build still change the returned request, since the builder keeps writing
            /// to the same instance.
            /// </summary>
            private HttpRequest _httpRequest;

            public HttpRequestBuilder() {
                _httpRequest = new HttpRequest();
            }

            public HttpRequestBuilder Url(string url) {
                _httpRequest._baseUrl = url;
                return this;
            }

            public HttpRequestBuilder Method(HttpMethod method) {
                _httpRequest._method = method;
                return this;
            }

            public HttpRequestBuilder ContentType(string mediaType) {
                _httpRequest._mediaType = mediaType;
                return this;
            }

            public HttpRequestBuilder Data(RequestData data) {
                _httpRequest._stringContent = data.ToString();
                return this;
            }

            public HttpRequestBuilder Data(MultipartFormDataContent multiData)
            {
                _httpRequest._httpContent = multiData;
                return this;
            }

            /// <summary>
            /// new Uri throws on a null or relative URL, so Url must be called first; empty cookie
            /// values are skipped.
            /// </summary>
            public HttpRequestBuilder Cookie(Cookie cookie) {
                if (!string.IsNullOrEmpty(cookie.Value))
                    _httpRequest._cookieContainer.Add(new Uri(_httpRequest._baseUrl), cookie);
                return this;
            }

            /// <summary>
            /// Adding the same header name twice throws ArgumentException.
            /// </summary>
            public HttpRequestBuilder AddHeader(string name, string value) {
                _httpRequest._headers.Add(name, value);
                return this;
            }

            /// <summary>
            /// String data becomes UTF-8 StringContent only when no HttpContent was set, so
            /// multipart data wins if both were given.
            /// </summary>
            public HttpRequest Build() {
                if (_httpRequest._stringContent != null && _httpRequest._httpContent == null) {
                    StringContent content = new StringContent(_httpRequest._stringContent, Encoding.UTF8, _httpRequest._mediaType);
                    _httpRequest._httpContent = content;
                }

                _httpRequest._httpClient = GetHttpClient(_httpRequest._cookieContainer, _httpRequest.ValidateServerCertificate);
                foreach (string k in _httpRequest._headers.Keys) {
                    _httpRequest._httpClient.DefaultRequestHeaders.Add(k, _httpRequest._headers[k]);
                }
                return _httpRequest;
            }
        }

        /// <summary>
        /// Redirects are off, so a 3xx response reaches the caller unchanged; the lambda adapts the
        /// handler's callback to the delegate.
        /// </summary>
        private static HttpClient GetHttpClient(CookieContainer cookieContainer, System.Net.Security.RemoteCertificateValidationCallback validate)
        {
            return new HttpClient(new HttpClientHandler
            {
                CookieContainer = cookieContainer,
                ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => validate(request, cert, chain, errors),
                Proxy = null,
                AllowAutoRedirect = false
            });
        }
    }
}
