/*
 * Posts a renewal request as XML over HTTP and returns the response body as text, with proxy
 * selection, proxy authentication and optional acceptance of any server certificate. Send records
 * the certificate-error setting, installs the validation callback if needed, and calls
 * MakeRequest, which tries up to three stages: a first request that tolerates a 407 reply, a
 * one-time probe of the ProxyAuthenticator delegate, and a final request that lets any error
 * propagate. ProxyAuthenticator, CachedProxyCredentials, ProxyTested and the certificate-error
 * flag are static, so every instance and thread shares them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Common.Logging;

namespace Aldetix.AuskeyManager.KeyStore
{
    /// <summary>
    /// The actual HTTP-1.x client used by the library.
    /// </summary>
    [ComVisible(false)]
    public class AldetixRenewerHttp : AldetixRenewer
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serialises the proxy-credential probe in RetryRequestAndGetResponse, so only one thread
        /// runs it and writes CachedProxyCredentials at a time.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Stays null unless Send installs a callback; a null value leaves each request with the
        /// default server certificate validation.
        /// </summary>
        private RemoteCertificateValidationCallback _serverCertificateValidationCallback;
        /// <summary>
        /// Static because the static SslValidateRemoteCertificate reads it; each Send overwrites
        /// it, so concurrent renewals with different settings share one value.
        /// </summary>
        private static bool _sslIgnoreCertificateErrors;
        /// <summary>
        /// MakeRequest calls it with attempt 0 and the retry loop with attempts 1 to 9; returning
        /// null ends the search for credentials.
        /// </summary>
        public delegate ICredentials GetProxyCredentialsDelegate(AldetixProperties properties, int attempt);
        public static GetProxyCredentialsDelegate ProxyAuthenticator { get; set; }
        public static ICredentials CachedProxyCredentials { get; set; }
        public static bool ProxyTested { get; set; }
       
        static AldetixRenewerHttp()
        {
            // The default authenticator answers only attempt 0, so with it the retry loop stops at
            // its first iteration.
            ProxyAuthenticator = PreDefProxyAuthenticator;
            ProxyTested = false;
        }

        private static ICredentials PreDefProxyAuthenticator(AldetixProperties properties, int attempt)
        {
            // Invoke code only once
            if (attempt != 0) return null;

            // Use properties setting
            if (!properties.IsProxyAuthenticationEnabled || string.IsNullOrEmpty(properties.ProxyAuthenticationUserName)) return null;
       
            Log.Debug(CultureInfo.CurrentCulture, m => m(@"ProxyAuthenticate - attempting (default) renewal using properties settings."));            
            // Uses the three-argument credential only when a domain is configured; otherwise just
            // user name and password.
            return string.IsNullOrEmpty(properties.ProxyAuthenticationDomainName)
                       ? new NetworkCredential(properties.ProxyAuthenticationUserName, properties.ProxyAuthenticationPassword)
                       : new NetworkCredential(properties.ProxyAuthenticationUserName,
                                               properties.ProxyAuthenticationPassword,
                                               properties.ProxyAuthenticationDomainName);
        }

        private static bool SslValidateRemoteCertificate(object o, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {           
            // Accepts the certificate when it has no policy errors, or any certificate while the
            // flag is set.
            return sslPolicyErrors == SslPolicyErrors.None || _sslIgnoreCertificateErrors;
        }

        private enum EWebError
        {
            None,
            General,
            ProxyAuthenticate,            
        }

        private static EWebError ParseResponseException(WebException e)
        {
            // A protocol error whose status is 407 maps to ProxyAuthenticate; every other
            // exception, including other HTTP status codes, maps to General.
            if (e == null) return EWebError.None;
            if (e.Status == WebExceptionStatus.ProtocolError)
            {
                var response = (HttpWebResponse)e.Response;
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) return EWebError.ProxyAuthenticate;
            }
            return EWebError.General;
        }

        /// <summary>
        /// Reads the whole body with StreamReader's default encoding detection and closes the
        /// response; returns null when there is no response stream.
        /// </summary>
        private static string GetResponseData(WebResponse response)
        {
            using (var responseStream = response.GetResponseStream())
            {
                if (responseStream == null) return null;
                using (var reader = new StreamReader(responseStream))
                {
                    var thePage = reader.ReadToEnd();
                    responseStream.Close();
                    reader.Close();
                    response.Close();
                    return thePage;
                }
            }
        }

        /// <summary>
        /// Precedence: explicit host and port when IsProxyEnabled, then ProxyDefault "none" for no
        /// proxy or "ie" for the system proxy (case-insensitive); anything else leaves the
        /// request's default proxy untouched.
        /// </summary>
        private void SetRequestProxy(WebRequest request)
        {
            // Manually setting up the proxy host and port to use
            if (Properties.IsProxyEnabled)
            {
                Log.Debug(CultureInfo.CurrentCulture, m => m(@"Proxy: using AldetixProperties host/port settings."));
                var endPoint = Properties.ProxyHost;
                if (!string.IsNullOrEmpty(Properties.ProxyPort)) endPoint = endPoint + @":" + Properties.ProxyPort;
                if (!(endPoint.StartsWith(@"http://", StringComparison.OrdinalIgnoreCase) ||
                      endPoint.StartsWith(@"https://", StringComparison.OrdinalIgnoreCase)))
                    endPoint = @"http://" + endPoint;
                request.Proxy = new WebProxy(endPoint);
            }
            else if (string.Compare(Properties.ProxyDefault, @"none", StringComparison.OrdinalIgnoreCase) == 0)
            {
                request.Proxy = null;
            }
            else if (string.Compare(Properties.ProxyDefault, @"ie", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Log.Debug(CultureInfo.CurrentCulture, m => m(@"Proxy: using IE settings."));
                request.Proxy = WebRequest.GetSystemWebProxy();
            }
            else
            {
                Log.Debug(CultureInfo.CurrentCulture, m => m(@"Proxy: using default settings."));
            }
        }

        private WebRequest CreateRequest(string endPoint)
        {
            var request = WebRequest.Create(endPoint);
			// Converts seconds to milliseconds, e.g. the default 120 becomes 120000.
			request.Timeout = 1000*Properties.RenewalTimeoutSeconds;
			request.ContentType = "text/xml";
			request.Method = "POST";

            var httpWebRequest = request as HttpWebRequest;
            if (httpWebRequest != null)
            {
                // Sends the body at once instead of waiting for a 100-Continue reply from the
                // server.
                httpWebRequest.ServicePoint.Expect100Continue = false;
                httpWebRequest.KeepAlive = true;
                httpWebRequest.AllowAutoRedirect = true;
                httpWebRequest.ServerCertificateValidationCallback = _serverCertificateValidationCallback;
            }

            // Set before the SetRequestDetails hook so an override can change it.
            request.UseDefaultCredentials = true;
            SetRequestDetails(request);


			// Runs after the hook, so a proxy chosen from the properties replaces any proxy the
			// hook set; only the default branch keeps it.
			SetRequestProxy(request);
            Log.Info(CultureInfo.CurrentCulture, m => m(@"Using default credentials = " + request.UseDefaultCredentials.ToString()));
			if (request.Proxy != null)
			{
				// Resolves which proxy this endpoint would actually go through, for logging only.
				var uri = request.Proxy.GetProxy(new Uri(endPoint));
				Log.Info(CultureInfo.CurrentCulture, m => m(@"Proxy endpoint = " + uri.ToString()));
			}
			else
			{
                Log.Info(CultureInfo.CurrentCulture, m => m(@"No proxy defined"));
			}
			return request;
        }

        private WebRequest PrepareRequest(string endPoint, byte[] byteArray, ICredentials credentials)
        {
            Log.Info(CultureInfo.CurrentCulture, m => m(endPoint));

            WebRequest request = null;
            try
            {
                request = CreateRequest(endPoint);
                // Credentials are only applied when some proxy is in use; without one they are
                // ignored.
                if (request.Proxy != null && credentials != null)
                {
                    Log.Debug(CultureInfo.CurrentCulture, m => m(@"Explicitly setting credentials."));
                    request.Proxy.Credentials = credentials;
                }
                using (var dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                }
                return request;
            }
            catch (Exception)
            {
                // Aborts the half-built request so its connection is released before the exception
                // is rethrown.
                if (request != null) request.Abort();
                throw;
            }
        }

        private WebResponse CreateRequestAndGetResponse(string endPoint, byte[] byteArray, ICredentials credentials, bool isHandling407)
        {
            WebResponse response;
            WebRequest request;
            try
            {
                request = PrepareRequest(endPoint, byteArray, credentials);
                response = request.GetResponse();
            }
            catch (WebException e)
            {
                // With isHandling407 false every WebException reaches the caller; with true only a
                // 407 is swallowed and turned into a null response.
                if (!isHandling407) throw;
                if (ParseResponseException(e) == EWebError.General) throw;
                Log.Warn(e.Message);
                response = null;
            }
            return response;
        }

        /// <summary>
        /// Attempts to fetch the data at the given endpoint multiple times trying to obtain an Http 407 error response
        /// which probes the various available proxies until there is nothing more left to try.
        /// </summary>
        /// <param name="endPoint">The URL of the end-point to send the request to.</param>
        /// <param name="byteArray">The bytes containing the message.</param>
        /// <returns></returns>
        private WebResponse RetryRequestAndGetResponse(string endPoint, byte[] byteArray)
        {
            WebResponse response = null;
            lock (SyncRoot)
            {
                // Only the first call since ProxyTested was cleared runs the probe; later calls
                // retry once with the cached credentials, or return null when none were found.
                if (!ProxyTested)
                {
                    ProxyTested = true;
                    for (var attempt = 1;
                         response == null;
                         attempt++)
                    {
                        // The loop ends on a response, on null credentials from the delegate, or
                        // after attempt 9, so the delegate is asked at most nine times.
                        if (attempt >= 10) break; //: Assumption - too many attempts signifies a problem condition.
                        Thread.Sleep(100); //: Assumption - allow the delegate a chance to run.
                        // Copied so the logging lambda captures this iteration's number, not the
                        // loop variable.
                        int lattempt = attempt;
                        Log.Debug(CultureInfo.CurrentCulture, m => m(@"ProxyAuthenticate error - retry attempt " + lattempt + @"."));
                        // Overwritten each attempt: a null answer leaves the cache null, while
                        // running out of attempts leaves the last credentials that got a 407.
                        CachedProxyCredentials = ProxyAuthenticator(Properties, attempt);
                        if (CachedProxyCredentials == null) break;
                        response = CreateRequestAndGetResponse(endPoint, byteArray, CachedProxyCredentials, true);
                    }
                }                
                else if (CachedProxyCredentials != null)
                    // The proxy is only tested once; the credentials found are kept between renew operations.
                    response = CreateRequestAndGetResponse(endPoint, byteArray, CachedProxyCredentials, true);
            }
            return response;
        }

        /// <summary>
        /// Send an HTTPS request containing a renewal request message.
        /// </summary>
        /// <param name="endPoint">The renewal web service's end-point, e.g. https://www.keyrenewal.example/services/renew.aspx?pid=71</param>
        /// <param name="byteArray">The request encoded as a UTF-8 byte array.</param>
        /// <returns>The reply from the renewal service. This is a base64 encoded renewal certificate.</returns>
        private string MakeRequest(string endPoint, byte[] byteArray)
        {
            // Prefers credentials found by an earlier probe; otherwise asks the authenticator with
            // attempt 0.
            var credentials = CachedProxyCredentials ?? ProxyAuthenticator(Properties, 0);
            var response = CreateRequestAndGetResponse(endPoint, byteArray, credentials, true);
            // Reached only when the first request got a 407 and returned null.
            response = response ?? RetryRequestAndGetResponse(endPoint, byteArray);
            // Repeats the request with the first-stage credentials but without 407 handling, so a
            // persistent 407 now throws to the caller.
            response = response ?? CreateRequestAndGetResponse(endPoint, byteArray, credentials, false);
            return GetResponseData(response);
        }

        /// <summary>
        /// Modify the callback details. The callback is set on this renewer's requests only.
        /// </summary>
        protected virtual void SetServerCertificateValidationCallback()
        {
            // Called only when certificate errors are being ignored; an override can install its
            // own callback instead.
            _serverCertificateValidationCallback = SslValidateRemoteCertificate;
        }

        /// <summary>
        /// Modify the request here.
        /// </summary>
        /// <param name="request"></param>
        protected virtual void SetRequestDetails(WebRequest request)
        {
        }

        /// <summary>
        /// Send an HTTPS request containing a renewal request message.
        /// </summary>
        /// <param name="data">XML: The request message.</param>
        /// <param name="uri">The renewal web service's URI, e.g. https://www.keyrenewal.example/services/renew.aspx?pid=71</param>
        /// <returns>The reply from the renewal service. This is a base64 encoded renewal certificate.</returns>
        protected override string Send(string data, string uri)
        {
            // Copied into static state because the validation callback is static and reads it
            // there.
            _sslIgnoreCertificateErrors = Properties.IsIgnoringSslCertificateErrors;

            string responseData;
            if (_sslIgnoreCertificateErrors)
            {
                SetServerCertificateValidationCallback();
            }
            try
			{
                // An empty or null URI returns null without any network call; the XML is sent as
                // UTF-8 bytes.
                responseData = string.IsNullOrEmpty(uri) ? null : MakeRequest(uri, Encoding.UTF8.GetBytes(data));
            }
			finally
            {
                // Clears the callback even on failure, so a later Send without the flag uses
                // default validation.
                if (_sslIgnoreCertificateErrors) _serverCertificateValidationCallback = null;
            }
            return responseData;
        }
    }
}
