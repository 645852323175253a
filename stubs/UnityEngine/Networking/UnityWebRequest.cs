// Stand-in for UnityEngine.Networking's UnityWebRequest: real HTTP through System.Net.Http (and file:// from disk), finished on the main thread as Unity does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>What SendWebRequest gives back: yield it in a coroutine, or wait on completed.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>
    /// One request. SendWebRequest runs it on a worker; the answer (status, headers, body, error) is
    /// set on the request on the main thread early in a later frame, and only then is it done.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient _client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _responseHeaders;
        private UnityWebRequestAsyncOperation _operation;
        private CancellationTokenSource _cancel;
        private bool _disposed;
        private bool _aborted;

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url)
            : this()
        {
            this.url = url;
        }

        public UnityWebRequest(Uri uri)
            : this()
        {
            this.uri = uri;
        }

        public UnityWebRequest(string url, string method)
            : this(url)
        {
            this.method = method;
        }

        public UnityWebRequest(Uri uri, string method)
            : this(uri)
        {
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(uri, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public Uri uri
        {
            get { return string.IsNullOrEmpty(url) ? null : new Uri(url); }
            set { url = value?.AbsoluteUri; }
        }

        public string method { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits as long as it takes.</summary>
        public int timeout { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;

        /// <summary>The HTTP status; 0 until an answer came, or when none could.</summary>
        public long responseCode { get; private set; }

        public string error { get; private set; }

        public bool isDone
        {
            get { return _operation != null && _operation.isDone; }
        }

        public ulong downloadedBytes { get; private set; }

        public ulong uploadedBytes { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Get(Uri uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Delete(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbDELETE);
        }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        }

        public static UnityWebRequest Put(string uri, string bodyData)
        {
            return Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData ?? ""));
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }
            if (value == null)
            {
                throw new ArgumentException("Cannot set a Request header with a null");
            }
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            }
            _requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            return name != null && _requestHeaders.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>The named header of the answer, or null.</summary>
        public string GetResponseHeader(string name)
        {
            return name != null && _responseHeaders != null && _responseHeaders.TryGetValue(name, out string value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            }
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            }
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _cancel = new CancellationTokenSource();
            if (timeout > 0)
            {
                _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            Outcome outcome;
            try
            {
                outcome = Prepare(out Func<CancellationToken, Task<Outcome>> run);
                if (outcome == null)
                {
                    CancellationToken token = _cancel.Token;
                    Task.Run(() => Run(run, token));
                    return _operation;
                }
            }
            catch (Exception e)
            {
                outcome = Outcome.Failed(Result.ConnectionError, e.Message);
            }
            EngineHost.RunOnMainThread(() => Complete(outcome));
            return _operation;
        }

        /// <summary>Stops the request if it is still going; it ends as a connection error.</summary>
        public void Abort()
        {
            if (_operation == null || _operation.isDone)
            {
                return;
            }
            _aborted = true;
            try
            {
                _cancel?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            Abort();
            _disposed = true;
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
        }

        // ---------------------------------------------------------------- the work, off the main thread

        /// <summary>What came of the request, made on the worker and set on the request on the main thread.</summary>
        private sealed class Outcome
        {
            public Result Result;
            public long Code;
            public string Error;
            public byte[] Body;
            public string ContentType;
            public Dictionary<string, string> Headers;
            public ulong Sent;

            public static Outcome Failed(Result result, string error)
            {
                return new Outcome { Result = result, Error = error };
            }
        }

        /// <summary>Makes the worker's job; or, when the request can't go at all, gives its outcome at once.</summary>
        private Outcome Prepare(out Func<CancellationToken, Task<Outcome>> run)
        {
            run = null;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri target))
            {
                return Outcome.Failed(Result.ConnectionError, "Cannot resolve destination host");
            }
            if (target.IsFile)
            {
                string path = target.LocalPath;
                run = _ => Task.FromResult(ReadFile(path));
                return null;
            }
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                return Outcome.Failed(Result.ConnectionError, "Unsupported Protocol");
            }

            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), target);
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (KeyValuePair<string, string> header in _requestHeaders)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            bool keepBody = downloadHandler != null;
            ulong sent = body == null ? 0 : (ulong)body.Length;
            run = token => Send(message, keepBody, sent, token);
            return null;
        }

        private static async Task<Outcome> Send(HttpRequestMessage message, bool keepBody, ulong sent, CancellationToken token)
        {
            // The whole body is read before the download handler sees any of it, and Complete
            // hands it over in one call. Unity passes data to a handler as it arrives, so a
            // DownloadHandlerScript gets ReceiveData in chunks.
            using (message)
            using (HttpResponseMessage response = await _client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
            {
                var outcome = new Outcome
                {
                    Code = (long)response.StatusCode,
                    Sent = sent,
                    Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                };
                Collect(response.Headers, outcome.Headers);
                Collect(response.Content.Headers, outcome.Headers);
                outcome.ContentType = response.Content.Headers.ContentType?.ToString();
                byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                outcome.Body = keepBody ? body : null;
                if (outcome.Code >= 400)
                {
                    outcome.Result = Result.ProtocolError;
                    outcome.Error = "HTTP/" + response.Version.ToString(2) + " " + outcome.Code + " " + response.ReasonPhrase;
                }
                else
                {
                    outcome.Result = Result.Success;
                }
                return outcome;
            }
        }

        private static void Collect(HttpHeaders from, Dictionary<string, string> into)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in from)
            {
                into[header.Key] = string.Join(", ", header.Value);
            }
        }

        private static Outcome ReadFile(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                return new Outcome { Result = Result.Success, Code = 200, Body = bytes, Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Outcome.Failed(Result.ConnectionError, "Cannot connect to destination host");
            }
        }

        private async Task Run(Func<CancellationToken, Task<Outcome>> run, CancellationToken token)
        {
            Outcome outcome;
            try
            {
                outcome = await run(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                outcome = Outcome.Failed(Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                outcome = Outcome.Failed(Result.ConnectionError, Describe(e));
            }
            catch (Exception e)
            {
                outcome = Outcome.Failed(Result.ConnectionError, e.GetBaseException().Message);
            }
            EngineHost.RunOnMainThread(() => Complete(outcome));
        }

        private static string Describe(HttpRequestException e)
        {
            if (e.InnerException is SocketException socket)
            {
                switch (socket.SocketErrorCode)
                {
                    case SocketError.HostNotFound:
                    case SocketError.NoData:
                    case SocketError.TryAgain:
                        return "Cannot resolve destination host";
                }
                return "Cannot connect to destination host";
            }
            if (e.HttpRequestError == HttpRequestError.NameResolutionError)
            {
                return "Cannot resolve destination host";
            }
            if (e.HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                return "Unable to complete SSL connection";
            }
            return "Cannot connect to destination host";
        }

        /// <summary>On the main thread: the answer goes onto the request and its handler, then the operation is done.</summary>
        private void Complete(Outcome outcome)
        {
            responseCode = outcome.Code;
            _responseHeaders = outcome.Headers;
            // uploadedBytes goes from 0 to the whole body length at once when the request ends,
            // and stays 0 after a connection error. In Unity it grows while the body is sent.
            uploadedBytes = outcome.Result == Result.ConnectionError ? 0 : outcome.Sent;
            result = outcome.Result;
            error = outcome.Error;
            if (outcome.Body != null)
            {
                // downloadedBytes stays 0 until the request is done, and it is set only when the
                // body was kept, that is, when there was a download handler. In Unity it grows as
                // bytes arrive.
                downloadedBytes = (ulong)outcome.Body.Length;
                if (!_disposed && downloadHandler != null && !downloadHandler.Receive(outcome.Body, outcome.ContentType) && result == Result.Success)
                {
                    result = Result.DataProcessingError;
                    error = downloadHandler.error;
                }
            }
            if (uploadHandler != null)
            {
                // Upload progress jumps to 1 only here, once the whole request is over, whatever
                // its result. In Unity it rises while the body is sent.
                uploadHandler.progress = 1f;
            }
            _cancel?.Dispose();
            _cancel = null;
            _operation.Finish();
        }
    }
}
