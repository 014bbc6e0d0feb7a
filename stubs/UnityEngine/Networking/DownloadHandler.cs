// Stand-in for Unity's runtime (headless): DownloadHandler and DownloadHandlerBuffer (keep the response body).
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        // The body as received; set from the request's background task before the request is done.
        internal byte[] data;

        internal DownloadHandler()
        {
        }

        // The body as UTF-8 text; empty when nothing came back (as Unity answers).
        public string text
        {
            get
            {
                byte[] bytes = data;
                return bytes != null && bytes.Length > 0 ? Encoding.UTF8.GetString(bytes) : "";
            }
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer()
        {
        }
    }
}
