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
#endif
}
