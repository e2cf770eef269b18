/*
 * Wraps an image-search service behind an abstract search and trending contract, and maps its JSON
 * into plain result objects. GiphyClient's Search and Trending only build a query string and hand
 * it to Request. Request picks the endpoint family, runs the GET through the inherited RESTClient
 * helper and reduces each hit to a preview URL and a full-size URL. When the service answers with
 * an error status, the caller gets a null ImageSearch rather than an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PrideVex.Social
{
    public class ImageSearchPagination
    {
        public long count;
        public long offset;
        public long total_count;
    }

    public class ImageSearchData
    {
        public string previewUrl;
        public string url;
    }

    public class ImageSearch
    {
        public ImageSearchPagination pagination;
        public ImageSearchData[] data;
    }

    /// <summary>
    /// Searches animated images page by page (count results from offset).
    /// </summary>
    public abstract class ImageSearchClient : RESTClient
    {
        public abstract Task<ImageSearch> Search(ImageSearchKind kind, string query, long count, long offset, CancellationToken? cancelToken = null);
        public abstract Task<ImageSearch> Trending(ImageSearchKind kind, long count, long offset, CancellationToken? cancelToken = null);
    }

    /// <summary>
    /// GIFs and stickers from Giphy; the small still-moving rendition is the preview.
    /// </summary>
    public class GiphyClient : ImageSearchClient
    {
        const string api_key = "YOUR_GIPHY_API_KEY";

        public GiphyClient() : base()
        {
            httpClient.BaseAddress = new Uri("https://api.giphy.com/v1/");
        }

        async Task<ImageSearch> Request(ImageSearchKind kind, string method, string query, CancellationToken? cancelToken)
        {
            // Any kind other than GIF goes to the stickers/ family; for example, Trending(GIF, 25,
            // 0) requests gifs/trending?api_key=…&limit=25&offset=0, with the caller's query
            // appended after the key pair.
            var res = await GetAsync<JObject>((kind == ImageSearchKind.GIF ? "gifs/" : "stickers/") + method, $"api_key={api_key}&{query}", cancelToken);
            if (res == null)
                return null;
            // A missing data array gives an empty list and a missing pagination object gives null;
            // a hit without a given rendition keeps a null URL.
            return new ImageSearch
            {
                pagination = res["pagination"]?.ToObject<ImageSearchPagination>(),
                data = (res["data"] as JArray ?? new JArray()).Select(d => new ImageSearchData
                {
                    previewUrl = (string)d.SelectToken("images.fixed_width.url"),
                    url = (string)d.SelectToken("images.original.url")
                }).ToArray()
            };
        }

        public override Task<ImageSearch> Search(ImageSearchKind kind, string query, long count, long offset, CancellationToken? cancelToken = null)
        {
            // The query is percent-escaped, so "cats & dogs" becomes q=cats%20%26%20dogs and can't
            // split the query string; a null query throws ArgumentNullException before any
            // request.
            return Request(kind, "search", $"q={Uri.EscapeDataString(query)}&limit={count}&offset={offset}", cancelToken);
        }

        public override Task<ImageSearch> Trending(ImageSearchKind kind, long count, long offset, CancellationToken? cancelToken = null)
        {
            return Request(kind, "trending", $"limit={count}&offset={offset}", cancelToken);
        }
    }
}
