// Stand-in for Unity's runtime (headless): UploadHandler and UploadHandlerRaw (the request body).
namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
        internal string contentType = "application/octet-stream";

        internal UploadHandler()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
