using Newtonsoft.Json;

using BBLogLibraryCore;

#if !BBVIDEOSERVER
using System.Windows.Forms;
#endif

using System.Net.Http;
using System.Net.Http.Headers;

namespace PrideVex
{
#if !BBVIDEOSERVER
    public delegate void ProgressStreamContentHandler(long current, long total);

    /// <summary>
    /// Request body read from a stream in bufferSize pieces, reporting the bytes sent so far.
    /// </summary>
    public class ProgressStreamContent : HttpContent
    {
        private readonly System.IO.Stream stream;
        private readonly int bufferSize;

        public event ProgressStreamContentHandler ProgressChanged;

        public ProgressStreamContent(System.IO.Stream stream, int bufferSize)
        {
            this.stream = stream;
            this.bufferSize = bufferSize;
        }

        protected override async System.Threading.Tasks.Task SerializeToStreamAsync(System.IO.Stream target, System.Net.TransportContext context)
        {
            var buffer = new byte[bufferSize];
            long total = stream.Length, sent = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, read);
                sent += read;
                ProgressChanged?.Invoke(sent, total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = stream.Length;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                stream.Dispose();
            base.Dispose(disposing);
        }
    }
#endif
}
