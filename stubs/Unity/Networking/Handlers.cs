// Stand-in for UnityEngine.Networking's upload and download handlers: a raw request body and a
// buffered response body.
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public abstract class DownloadHandler
    {
        private byte[] received = new byte[0];

        public string text => Encoding.UTF8.GetString(received);

        internal void Receive(byte[] body)
        {
            received = body;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
