// Stand-in for UnityEngine.Networking: file:// reads the local file; http and https go to GAME_SERVER_URL
// (path and query kept) in the background while frames go on. Unset: no network, ConnectionError.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, downloadProgress is 0 until a request finishes and 1 afterwards, and Dispose
    /// releases nothing.
    /// </summary>
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; protected set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        internal virtual void Receive(byte[] body, string url) => data = body;
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) => this.path = path;

        internal override void Receive(byte[] body, string url)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, body);
        }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip clip;
        /// <summary>
        /// The uri and audio type are ignored: every body is read as MP3 frame headers, where Unity
        /// decodes by the type given.
        /// </summary>
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { }

        internal override void Receive(byte[] body, string url)
        {
            base.Receive(body, url);
            clip = AudioClip.FromMp3(Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath), body);
        }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly WWWForm form;
        volatile bool done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        UnityWebRequest(string url, WWWForm form) : this(url, "POST") => this.form = form;

        public string url { get; }
        public string method { get; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public bool isDone => done;
        public float downloadProgress => done ? 1f : 0f;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, formData);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) ReadFile();
            else Task.Run(Send);
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        void ReadFile()
        {
            string path = "/" + url.Substring(5).TrimStart('/');
            if (File.Exists(path)) Finish(Result.Success, null, File.ReadAllBytes(path));
            else Finish(Result.ConnectionError, "Cannot connect to destination host", null);
        }

        async Task Send()
        {
            string server = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
            if (string.IsNullOrEmpty(server))
            {
                Finish(Result.ConnectionError, "Cannot resolve destination host", null);
                return;
            }
            try
            {
                var target = server.TrimEnd('/') + new Uri(url).PathAndQuery;
                using var request = new HttpRequestMessage(new HttpMethod(method), target);
                if (form != null) request.Content = new FormUrlEncodedContent(form.fields);
                using var response = await client.SendAsync(request);
                var body = await response.Content.ReadAsByteArrayAsync();
                if (response.IsSuccessStatusCode) Finish(Result.Success, null, body);
                else Finish(Result.ProtocolError, $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}", null);
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, e.Message, null);
            }
        }

        void Finish(Result r, string err, byte[] body)
        {
            try
            {
                if (body != null) downloadHandler.Receive(body, url);
            }
            catch (Exception e)
            {
                r = Result.DataProcessingError;
                err = e.Message;
            }
            result = r;
            error = err;
            done = true;
        }

        public void Dispose() { }
    }
}
