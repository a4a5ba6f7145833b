// Stand-in for the Unity engine (not Unity itself): UnityWebRequest over HttpClient, with Unity's
// multipart form sections and error flags. A request runs on the thread pool; its state is read
// from the player loop, which counts the requests in flight.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data) { sectionName = name; sectionData = System.Text.Encoding.UTF8.GetBytes(data); }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => null;
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.fileName = fileName;
            this.contentType = contentType;
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest m_Request;
        public override bool isDone { get => m_Request.isDone; internal set { } }
    }

    public class UnityWebRequest
    {
        static readonly HttpClient s_Client = new HttpClient();
        internal static int s_InFlight;

        readonly List<IMultipartFormSection> m_Form;
        volatile bool m_Done;

        public string url { get; }
        public string method { get; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError => responseCode >= 400;
        public bool isDone => m_Done;
        /// <summary>
        /// Stays 0 until the request finishes and then jumps to 1, unlike Unity, which reports
        /// partial progress while the transfer runs.
        /// </summary>
        public float uploadProgress => m_Done ? 1 : 0;
        public float downloadProgress => m_Done ? 1 : 0;

        UnityWebRequest(string url, string method, List<IMultipartFormSection> form)
        {
            this.url = url;
            this.method = method;
            m_Form = form;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", null);
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections) => new UnityWebRequest(uri, "POST", multipartFormSections);

        /// <summary>
        /// Calling this again on the same request starts another send and counts it in flight
        /// again, unlike Unity, which throws when a request is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Interlocked.Increment(ref s_InFlight);
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation { m_Request = this };
        }

        async Task Send()
        {
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (m_Form != null)
                {
                    var content = new MultipartFormDataContent();
                    foreach (var section in m_Form)
                    {
                        var part = new ByteArrayContent(section.sectionData);
                        if (section.contentType != null) part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(section.contentType);
                        if (section.fileName != null) content.Add(part, section.sectionName, section.fileName);
                        else content.Add(part, section.sectionName);
                    }
                    message.Content = content;
                }
                using (var response = await s_Client.SendAsync(message))
                {
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                    responseCode = (long)response.StatusCode;
                    if (isHttpError) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
            }
            m_Done = true;
            Interlocked.Decrement(ref s_InFlight);
        }
    }
}
