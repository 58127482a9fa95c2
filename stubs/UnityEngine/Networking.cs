// Stand-in for the Unity engine's UnityWebRequest and download handlers. HTTP runs on a worker
// thread (HttpWebRequest); the status, the headers and each body chunk (no bigger than the handler's
// buffer) are handed over on the main thread through Engine.Post, in order. The request is done once
// all of that has been delivered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        readonly string url;
        readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        readonly object sync = new object();
        HttpWebRequest http;
        volatile bool stopped;
        UnityWebRequestAsyncOperation operation;
        Dictionary<string, string> responseHeaders;

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public DownloadHandler downloadHandler { get; set; }

        public long responseCode { get; private set; }

        /// <summary>
        /// Connection refused, name not resolved, timeout, a broken transfer or Abort.
        /// </summary>
        public bool isNetworkError { get; private set; }

        public bool isHttpError { get { return responseCode >= 400; } }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field values can no longer be modified");
            operation = new UnityWebRequestAsyncOperation();
            int scene = Engine.Scene;
            var worker = new Thread(() => Transfer(scene));
            worker.IsBackground = true;
            worker.Start();
            return operation;
        }

        /// <summary>
        /// Null until the response has arrived; keys as the server wrote them, looked up ignoring case.
        /// </summary>
        public Dictionary<string, string> GetResponseHeaders()
        {
            if (responseHeaders == null)
                return null;
            return new Dictionary<string, string>(responseHeaders, StringComparer.OrdinalIgnoreCase);
        }

        public string GetResponseHeader(string name)
        {
            string value;
            if (responseHeaders != null && responseHeaders.TryGetValue(name, out value))
                return value;
            return null;
        }

        public void Abort()
        {
            Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        // MARK: - Worker thread

        void Transfer(int scene)
        {
            HttpWebResponse response = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                foreach (KeyValuePair<string, string> header in requestHeaders)
                    SetHeader(request, header.Key, header.Value);
                lock (sync)
                {
                    if (stopped)
                        return;
                    http = request;
                }
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = (HttpWebResponse)e.Response;
                }

                long code = (long)response.StatusCode;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string key in response.Headers.AllKeys)
                    headers[key] = response.Headers[key];
                Deliver(scene, () =>
                {
                    responseCode = code;
                    responseHeaders = headers;
                });

                // The body of an error response is not handed to the handler.
                DownloadHandler handler = downloadHandler;
                // A response with status 400 or more never reaches the handler in this stub, so
                // its downloadHandler.text stays empty; Unity still passes the server's error body
                // to the download handler.
                if (code < 400 && handler != null)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        var buffer = new byte[handler.ChunkSize];
                        int length;
                        long received = 0;
                        while (!stopped && (length = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            received += length;
                            var chunk = new byte[length];
                            Buffer.BlockCopy(buffer, 0, chunk, 0, length);
                            Deliver(scene, () =>
                            {
                                if (!handler.Receive(chunk))
                                    Stop();
                            });
                        }
                        if (!stopped && received < response.ContentLength)
                            throw new WebException("The connection closed before the whole body arrived", WebExceptionStatus.ConnectionClosed);
                    }
                }
                Deliver(scene, () => Complete(false));
            }
            catch (Exception)
            {
                Deliver(scene, () => Complete(true));
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// A Range header goes through AddRange (HttpWebRequest refuses it in Headers); only the
        /// "bytes=from-" form is used.
        /// </summary>
        static void SetHeader(HttpWebRequest request, string name, string value)
        {
            if (string.Equals(name, "Range", StringComparison.OrdinalIgnoreCase) && value.StartsWith("bytes=", StringComparison.Ordinal))
            {
                request.AddRange(long.Parse(value.Substring(6).TrimEnd('-')));
                return;
            }
            request.Headers[name] = value;
        }

        void Deliver(int scene, Action action)
        {
            Engine.Post(() =>
            {
                if (scene == Engine.Scene && !stopped)
                    action();
            });
        }

        // MARK: - Main thread

        void Complete(bool networkError)
        {
            lock (sync)
                stopped = true;
            isNetworkError = networkError;
            operation.done = true;
        }

        /// <summary>
        /// Ends a request in flight as a network error at once; nothing more is delivered.
        /// </summary>
        void Stop()
        {
            HttpWebRequest request;
            lock (sync)
            {
                if (operation == null || stopped)
                    return;
                request = http;
            }
            Complete(true);
            if (request != null)
                request.Abort();
        }
    }

    public class DownloadHandler
    {
        internal byte[] preallocated;

        public string text
        {
            get
            {
                byte[] bytes = GetData();
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
        }

        protected virtual byte[] GetData()
        {
            return null;
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            return true;
        }

        internal int ChunkSize { get { return preallocated != null ? preallocated.Length : 4096; } }

        /// <summary>
        /// With a preallocated buffer, the chunk is copied into it and the buffer is handed on, as
        /// Unity does.
        /// </summary>
        internal bool Receive(byte[] chunk)
        {
            if (preallocated == null)
                return ReceiveData(chunk, chunk.Length);
            Buffer.BlockCopy(chunk, 0, preallocated, 0, chunk.Length);
            return ReceiveData(preallocated, chunk.Length);
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();

        protected override byte[] GetData()
        {
            return body.ToArray();
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            body.Write(data, 0, dataLength);
            return true;
        }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        public DownloadHandlerScript()
        {
        }

        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            if (preallocatedBuffer == null || preallocatedBuffer.Length < 1)
                throw new ArgumentException("Cannot create a preallocated-buffer DownloadHandlerScript backed by a null or zero-length array");
            preallocated = preallocatedBuffer;
        }
    }
}
