/*
 * Sends HTTP requests: synchronous GET or form-encoded POST through HttpWebRequest, and an
 * asynchronous form POST through HttpClient that returns the response body as text.
 * GetHttpResponse and PostHttpResponse both go through CreateHttpResponse. That method fills in a
 * 5000 ms default timeout and builds the request with CreateHttpWebRequest. For POST it writes the
 * body from GeneratePostData, and on a WebException it calls itself again with a longer timeout.
 * The per-thread fields failCount and exceptionStr carry the retry count and the last error
 * message between those recursive calls. The returned HttpWebResponse is not disposed here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace SkyTaskClient.Https
{
    public class HttpHelper
    {
        /// <summary>
        /// 通过GET执行HTTP请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <param name="userAgent"></param>
        /// <param name="cookies">cookies</param>
        /// <returns></returns>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static HttpWebResponse GetHttpResponse(string url, int? timeout, string userAgent, CookieCollection cookies)
        {
            // GET sends no body, so parameters is null and the encoding only matters for POST.
            return CreateHttpResponse(url, HttpType.GET, null, timeout, userAgent, Encoding.UTF8, cookies);
        }

        /// <summary>
        /// 通过POST执行HTTP请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <param name="parameters"></param>
        /// <param name="userAgent"></param>
        /// <param name="cookies">cookies</param>
        /// <returns></returns>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static HttpWebResponse PostHttpResponse(string url, int? timeout, IDictionary<string, string> parameters, string userAgent = null, CookieCollection cookies = null)
        {
            // Parameters are URL-encoded into the body and sent as UTF-8 bytes.
            return CreateHttpResponse(url, HttpType.POST, parameters, timeout, userAgent, Encoding.UTF8, cookies);
        }

        /// <summary>
        /// Retries by recursion. With a null timeout the attempts use 5000, 10000, 15000 and 20000
        /// ms. If all four fail, failCount is 4, and the fifth call (25000 ms) builds a request but
        /// throws before sending. Only WebException leads to a retry; any other exception
        /// propagates at once.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        private static HttpWebResponse CreateHttpResponse(string url, HttpType httpType, IDictionary<string, string> parameters, int? timeout, string userAgent, Encoding requestEncoding, CookieCollection cookies)
        {
            // Null means the 5000 ms default; a given value is kept as is.
            timeout = timeout == null ? DEFAULT_TIMEOUT : timeout.Value;
            HttpWebRequest request = CreateHttpWebRequest(url, timeout, userAgent, requestEncoding, cookies);
            // The enum member name, "GET" or "POST", becomes the HTTP method string.
            request.Method = httpType.ToString();
            // failCount is kept per thread, so a request's retries on its thread are not counted
            // with another's. It is checked before sending: after four failed attempts in a row,
            // the fifth call resets the count and throws with the last stored message instead of
            // sending.
            if (failCount > 3)
            {
                failCount = 0;
                throw new Exception(exceptionStr);
            }
            HttpWebResponse response;
            try
            {
                #region 添加Post 参数
                if (httpType == HttpType.POST)
                {
                    // This content type matches the key=value&key=value text that GeneratePostData
                    // builds.
                    request.ContentType = "application/x-www-form-urlencoded";
                    string data = GeneratePostData(parameters);
                    byte[] buffer = requestEncoding.GetBytes(data);
                    // The request stream is closed by the using block before GetResponse is
                    // called.
                    using (Stream writer = request.GetRequestStream())
                    {
                        writer.Write(buffer, 0, buffer.Length);
                    }
                }
                #endregion

                response = request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                // Only the stored message differs: a WebException whose message contains "50"
                // selects the cannot-connect text, and any other selects the timeout text. The
                // message is thrown only once the retry limit is reached.
                if (ex.Message.Contains("50"))
                {
                    exceptionStr = "无法连接服务器，请稍后再试！";
                }
                else
                {
                    exceptionStr = "请求服务器超时!";
                }
                failCount++;
                // Each retry waits 5000 ms longer than the attempt before it.
                timeout = timeout + HttpHelper.DEFAULT_TIMEOUT;
                response = CreateHttpResponse(url, httpType, parameters, timeout, userAgent, requestEncoding, cookies);
            }
            failCount = 0;
            return response;
        }

        [Obfuscation(Feature = "virtualization", Exclude = false)]
        private static HttpWebRequest CreateHttpWebRequest(string url, int? timeout, string userAgent, Encoding requestEncoding, CookieCollection cookies)
        {
            // An empty URL is rejected the same way as a null one.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            if (requestEncoding == null)
            {
                requestEncoding = Encoding.UTF8;
            }
            HttpWebRequest request = null;
            //如果是发送HTTPS请求  
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                // This callback is process-wide on ServicePointManager. It accepts the server
                // certificate only when there are no SSL policy errors, and HTTPS requests here
                // also use HTTP/1.0.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                request = WebRequest.Create(url) as HttpWebRequest;
                request.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }
            // Callers from CreateHttpResponse always pass a non-null timeout, in milliseconds.
            request.Timeout = timeout.Value;
            // These ServicePoint settings apply to the connection point shared by all requests to
            // the same host. With Expect100Continue off, a POST body is sent without waiting for a
            // 100 Continue reply.
            request.ServicePoint.Expect100Continue = false;
            request.ServicePoint.UseNagleAlgorithm = false;
            request.ServicePoint.ConnectionLimit = 65500;
            // The connection is closed after each response rather than reused.
            request.KeepAlive = false;
            // A null or empty agent falls back to DefaultUserAgent.
            if (!string.IsNullOrEmpty(userAgent))
            {
                request.UserAgent = userAgent;

            }
            else
            {
                request.UserAgent = DefaultUserAgent;
            }

            // Without cookies no CookieContainer is set, so cookies in the response are not
            // captured.
            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
            }
            return request;
        }

        [Obfuscation(Feature = "virtualization", Exclude = false)]
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Returning false makes the TLS handshake fail, which surfaces as a WebException in
            // CreateHttpResponse.
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// 生成Post参数
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        private static string GeneratePostData(IDictionary<string, string> parameters)
        {
            StringBuilder buffer = new StringBuilder();
            // A null or empty dictionary gives an empty body. Keys and values are URL-encoded and
            // joined. For example {a:1, b:"x&y"} gives "a=1&b=x%26y".
            if (parameters != null && parameters.Count > 0)
            {
                int index = 0;
                foreach (string key in parameters.Keys)
                {
                    // The "&" separator is written only before the second and later pairs.
                    if (index > 0)
                    {
                        buffer.AppendFormat("&{0}={1}", WebUtility.UrlEncode(key), WebUtility.UrlEncode(parameters[key]));
                    }
                    else
                    {
                        buffer.AppendFormat("{0}={1}", WebUtility.UrlEncode(key), WebUtility.UrlEncode(parameters[key]));
                    }
                    index++;
                }
            }
            return buffer.ToString();
        }

        #region Post异步请求
        /// <summary>
        /// Post异步请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="parameters"></param>
        /// <param name="timeout"></param>
        /// <param name="userAgent"></param>
        /// <param name="requestEncoding"></param>
        /// <param name="cookies">cookies</param>
        /// <returns></returns>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static async Task<string> Post(string url, IDictionary<string, string> parameters, int? timeout, string userAgent, Encoding requestEncoding, CookieCollection cookies)
        {
            // The handler decompresses gzip responses, follows redirects and sends the default
            // credentials of the current user. timeout must be non-null, because timeout.Value
            // throws otherwise.
            HttpClientHandler handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip,
                MaxAutomaticRedirections = 256000,
                UseDefaultCredentials = true
            };
            // Disposing the client also disposes the handler, so each call opens fresh
            // connections.
            using (HttpClient httpclient = new HttpClient(handler))
            {
                httpclient.BaseAddress = new Uri(url);
                httpclient.Timeout = TimeSpan.FromMilliseconds(timeout.Value);
                httpclient.DefaultRequestHeaders.Add("User-Agent", DefaultUserAgent);
                // This adds a header named "Encoding" carrying the encoding's display name.
                // FormUrlEncodedContent sets the body's own encoding.
                httpclient.DefaultRequestHeaders.Add("Encoding", requestEncoding.EncodingName);
                #region 添加Post 参数
                FormUrlEncodedContent param = new FormUrlEncodedContent(parameters);
                #endregion

                // The body text is read and returned whatever the response status code is.
                HttpResponseMessage response = await httpclient.PostAsync(url, param);
                return await response.Content.ReadAsStringAsync();
            }
        }
        #endregion

        /// <summary>
        /// Milliseconds; used both as the default timeout and as the step added on each retry.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 5000;
        private static readonly string DefaultUserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
        //错误次数
        [ThreadStatic]
        private static int failCount = 0;
        //错误信息
        [ThreadStatic]
        private static string exceptionStr = "请求服务器超时!";
    }

    /// <summary>
    /// The member names are used verbatim as HTTP method strings by CreateHttpResponse.
    /// </summary>
    internal enum HttpType
    {
        GET = 0,
        POST = 1
    }
}
