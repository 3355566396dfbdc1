// Stand-in for UnityEngine's WWW and WWWForm: real HTTP through HttpClient (a GET, or a POST of a
// multipart form), done in the background while a coroutine waits on isDone.
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly MultipartFormDataContent content = new MultipartFormDataContent();

        public void AddField(string fieldName, string value) { content.Add(new StringContent(value), fieldName); }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            ByteArrayContent part = new ByteArrayContent(contents);
            part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);
            content.Add(part, fieldName, fileName);
        }
    }

    public class WWW
    {
        static readonly HttpClient client = new HttpClient();
        readonly Task task;

        public string error { get; private set; }
        public byte[] bytes { get; private set; }
        public string text { get { return bytes == null ? "" : System.Text.Encoding.UTF8.GetString(bytes); } }
        public bool isDone { get { return task.IsCompleted; } }
        /// <summary>
        /// Stays 0 until the request ends, then jumps to 1; Unity reports the fraction uploaded as
        /// it goes.
        /// </summary>
        public float uploadProgress { get { return isDone ? 1f : 0f; } }

        public WWW(string url) { task = Run(client.GetAsync(url)); }

        public WWW(string url, WWWForm form) { task = Run(client.PostAsync(url, form.content)); }

        async Task Run(Task<HttpResponseMessage> request)
        {
            try
            {
                HttpResponseMessage response = await request;
                bytes = await response.Content.ReadAsByteArrayAsync();
                if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (HttpRequestException e)
            {
                error = e.Message;
            }
        }
    }
}
