// Stand-in for Unity's runtime (headless): UnityWebRequest, real HTTP through one shared HttpClient.
// MB_SERVER (e.g. http://127.0.0.1:5123), when set, receives every request with its path and query
// kept; without it every request fails at once as offline (these machines have no network).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// This enum has no DataProcessingError, which Unity's UnityWebRequest.Result includes, so
        /// no request here ever ends with that result.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { UseProxy = false, UseCookies = false });
        private static readonly List<UnityWebRequest> s_InFlight = new List<UnityWebRequest>();

        private readonly string m_Url;
        private readonly string m_Method;
        private readonly List<KeyValuePair<string, string>> m_RequestHeaders = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private UnityWebRequestAsyncOperation m_Operation;
        private CancellationTokenSource m_Cancel;
        private Task m_Task;
        private volatile bool m_Disposed;

        // Written by the request's background task before the operation reads done.
        private long m_ResponseCode;
        private Result m_Result = Result.InProgress;

        public UnityWebRequest(string url, string method)
        {
            m_Url = url;
            m_Method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        // Seconds; 0 means no limit of its own.
        public int timeout { get; set; }

        public long responseCode { get { return m_ResponseCode; } }
        public Result result { get { return m_Result; } }

        public void SetRequestHeader(string name, string value)
        {
            if (m_Task != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify the request headers");
            for (int i = 0; i < m_RequestHeaders.Count; i++)
            {
                if (string.Equals(m_RequestHeaders[i].Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    m_RequestHeaders[i] = new KeyValuePair<string, string>(name, value);
                    return;
                }
            }
            m_RequestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        // Null when the response has no such header (or nothing came back).
        public string GetResponseHeader(string name)
        {
            lock (m_ResponseHeaders)
            {
                string value;
                return m_ResponseHeaders.TryGetValue(name, out value) ? value : null;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed)
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Operation != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin a request more than once");
            m_Operation = new UnityWebRequestAsyncOperation();
            m_Cancel = new CancellationTokenSource();
            lock (s_InFlight)
            {
                s_InFlight.Add(this);
            }

            Uri target = Target(m_Url);
            if (target == null)
            {
                // Offline: no server to reach, so the request ends at once.
                m_Task = Task.CompletedTask;
                Fail();
                return m_Operation;
            }

            HttpRequestMessage message;
            try
            {
                message = BuildMessage(target);
            }
            catch (Exception)
            {
                m_Task = Task.CompletedTask;
                Fail();
                return m_Operation;
            }
            if (timeout > 0)
                m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            CancellationToken token = m_Cancel.Token;
            m_Task = Task.Run(() => Run(message, token));
            return m_Operation;
        }

        // The server base from MB_SERVER plus this URL's path and query; null when offline.
        private static Uri Target(string url)
        {
            string server = Environment.GetEnvironmentVariable("MB_SERVER");
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(url))
                return null;
            string pathAndQuery;
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                pathAndQuery = uri.PathAndQuery;
            else if (url.StartsWith("/"))
                pathAndQuery = url;
            else
                return null;
            Uri result;
            return Uri.TryCreate(server.TrimEnd('/') + pathAndQuery, UriKind.Absolute, out result) ? result : null;
        }

        private HttpRequestMessage BuildMessage(Uri target)
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(m_Method), target);
            UploadHandler upload = uploadHandler;
            if (upload != null)
            {
                message.Content = new ByteArrayContent(upload.data ?? Array.Empty<byte>());
                message.Content.Headers.TryAddWithoutValidation("Content-Type", upload.contentType);
            }
            foreach (KeyValuePair<string, string> header in m_RequestHeaders)
            {
                if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content == null)
                        continue;
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                else
                {
                    message.Headers.Remove(header.Key);
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        // Background task: sends, reads the whole answer, then marks the operation done.
        private async Task Run(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (HttpResponseMessage response = await s_Client.SendAsync(message, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    lock (m_ResponseHeaders)
                    {
                        AddHeaders(response.Headers);
                        AddHeaders(response.Content.Headers);
                    }
                    DownloadHandler download = downloadHandler;
                    if (download != null)
                        download.data = body;
                    m_ResponseCode = (long)response.StatusCode;
                    m_Result = m_ResponseCode >= 400 ? Result.ProtocolError : Result.Success;
                }
            }
            catch (Exception)
            {
                // Refused, timed out or aborted by Dispose: no answer.
                Fail();
                return;
            }
            m_Operation.Internal_Done = true;
        }

        private void AddHeaders(HttpHeaders headers)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in headers)
                m_ResponseHeaders[header.Key] = string.Join(", ", header.Value);
        }

        private void Fail()
        {
            m_ResponseCode = 0;
            m_Result = Result.ConnectionError;
            m_Operation.Internal_Done = true;
        }

        // Called by the Engine at the start of each frame: waits for every request in flight (each
        // bounded by its timeout), then completes them on the main thread in the order they were sent.
        internal static void Internal_Pump()
        {
            UnityWebRequest[] pending;
            lock (s_InFlight)
            {
                if (s_InFlight.Count == 0)
                    return;
                pending = s_InFlight.ToArray();
                s_InFlight.Clear();
            }
            // Unlike Unity, which never holds a frame back for a request, this loop blocks the
            // calling thread until every pending task ends. A request whose timeout is 0 gets no
            // CancelAfter, so nothing but the server's answer, a connection failure or a cancel
            // from Internal_Reset or Dispose bounds the wait.
            foreach (UnityWebRequest request in pending)
            {
                try
                {
                    request.m_Task.Wait();
                }
                catch (AggregateException)
                {
                }
            }
            foreach (UnityWebRequest request in pending)
                request.m_Operation.Internal_Complete();
        }

        // Drops the requests in flight without completing them.
        internal static void Internal_Reset()
        {
            UnityWebRequest[] pending;
            lock (s_InFlight)
            {
                pending = s_InFlight.ToArray();
                s_InFlight.Clear();
            }
            foreach (UnityWebRequest request in pending)
                request.m_Cancel.Cancel();
        }

        // Aborts the request if it is still running.
        public void Dispose()
        {
            // This stub only cancels the running task. Unity's Dispose also disposes the attached
            // download and upload handlers by default, through disposeDownloadHandlerOnDispose and
            // disposeUploadHandlerOnDispose.
            if (m_Disposed)
                return;
            m_Disposed = true;
            if (m_Cancel != null && !m_Operation.isDone)
                m_Cancel.Cancel();
        }

        // Unity's escaping: space as '+', reserved and non-ASCII bytes as lower-case %xx (UTF-8).
        public static string EscapeURL(string s)
        {
            if (s == null)
                return null;
            if (s == "")
                return "";
            const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
            const string hex = "0123456789abcdef";
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                if (b == ' ')
                    sb.Append('+');
                else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0)
                    sb.Append('%').Append(hex[b >> 4]).Append(hex[b & 15]);
                else
                    sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
