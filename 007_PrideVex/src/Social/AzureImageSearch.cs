/*
 * Searches for animated GIFs through the Bing Image Search v7 API and reshapes the JSON answer
 * into the program's ImageSearch result. AzureImage and AzureImageSearch mirror the response
 * fields that are read, and the ImageSearchClient base's GetAsync fills them.
 * AzureSearchToImageSearch then copies the page count, the offset, the estimated total, and each
 * image's thumbnail and content links into ImageSearch. Search and Trending both return null for
 * any kind other than GIF.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    public class AzureImage
    {
        public string name;
        public string contentUrl;
        public string thumbnailUrl;
    }

    public class AzureImageSearch
    {
        /// <summary>
        /// This is the service's estimate, not an exact count, and it becomes
        /// pagination.total_count.
        /// </summary>
        public long totalEstimatedMatches;
        public long nextOffset;
        public long currentOffset;
        public AzureImage[] value;
    }

    public class AzureImageSearchClient : ImageSearchClient
    {
        const string api_key = "YOUR_BING_SEARCH_API_KEY";

        public AzureImageSearchClient() : base()
        {
            // The trailing slash matters: it makes the relative path "search" resolve to
            // .../bing/v7.0/images/search instead of replacing the "images" segment.
            httpClient.BaseAddress = new Uri("https://api.cognitive.microsoft.com/bing/v7.0/images/");
            // As a default header, the subscription key goes out with every request this client
            // sends.
            httpClient.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", api_key);
        }

        /// <summary>
        /// Returns null when given null. Otherwise count is the number of images in this page, for
        /// example 35 entries in value gives count 35 and a 35-element data array. When value is
        /// missing, count is 0 and data is an empty array rather than null.
        /// </summary>
        ImageSearch AzureSearchToImageSearch(AzureImageSearch asearch)
        {
            ImageSearch search = null;
            if (asearch != null)
            {
                search = new ImageSearch();
                search.pagination = new ImageSearchPagination();
                search.pagination.count = (asearch.value != null) ? asearch.value.Count(): 0;
                search.pagination.offset = asearch.currentOffset;
                search.pagination.total_count = asearch.totalEstimatedMatches;

                search.data = new ImageSearchData[] { };
                if (asearch.value != null)
                {
                    search.data = new ImageSearchData[asearch.value.Count()];
                    for (int n = 0; n < asearch.value.Count(); n++)
                    {
                        search.data[n] = new ImageSearchData();
                        var az = asearch.value[n];
                        search.data[n].previewUrl = az.thumbnailUrl;
                        search.data[n].url = az.contentUrl;
                    }
                }
            }
            return search;
        }

        public override async Task<ImageSearch> Search(ImageSearchKind kind, string query, long count, long offset, CancellationToken? cancelToken = null)
        {
            // Other kinds get null, not an empty ImageSearch, so callers must check for null.
            if (kind != ImageSearchKind.GIF) return null;

            // The query is escaped with Uri.EscapeDataString, so spaces and ampersands in user
            // text cannot break the query string.
            var asearch = await GetAsync<AzureImageSearch>(
                "search",
                $"q={Uri.EscapeDataString(query)}&count={count}&offset={offset}&imageType=AnimatedGif");
            return AzureSearchToImageSearch(asearch);
        }

        public override async Task<ImageSearch> Trending(ImageSearchKind kind, long count, long offset, CancellationToken? cancelToken = null)
        {
            if (kind != ImageSearchKind.GIF) return null;

            var asearch = await GetAsync<AzureImageSearch>(
                "search",
                $"q=gif&count={count}&offset={offset}&imageType=AnimatedGif");
            return AzureSearchToImageSearch(asearch);
        }
    }
}
