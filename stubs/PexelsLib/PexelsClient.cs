// Stands in for the Pexels client in the maker's PexelsLib: searches the Pexels web API for videos
// and photos (one page per call) and reads the answer into the models below.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PexelsDotNetSDK.Models;

namespace PexelsDotNetSDK.Api
{
    public class PexelsClient
    {
        private readonly HttpClient httpClient = new HttpClient();

        public PexelsClient(string apiKey)
        {
            httpClient.BaseAddress = new System.Uri("https://api.pexels.com/");
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", apiKey);
        }

        /// <summary>Empty orientation, size or locale leave that filter out; page counts from 1.</summary>
        public Task<VideoPage> SearchVideosAsync(string query, string orientation, string size, string locale, int page, int pageSize)
        {
            return GetAsync<VideoPage>("videos/search", ("query", query), ("orientation", orientation), ("size", size), ("locale", locale), ("page", page.ToString()), ("per_page", pageSize.ToString()));
        }

        /// <summary>Empty orientation, size, color or locale leave that filter out; page counts from 1.</summary>
        public Task<PhotoPage> SearchPhotosAsync(string query, string orientation, string size, string color, string locale, int page, int pageSize)
        {
            return GetAsync<PhotoPage>("v1/search", ("query", query), ("orientation", orientation), ("size", size), ("color", color), ("locale", locale), ("page", page.ToString()), ("per_page", pageSize.ToString()));
        }

        private async Task<T> GetAsync<T>(string path, params (string name, string value)[] parameters)
        {
            string query = string.Join("&", parameters.Where(x => !string.IsNullOrEmpty(x.value)).Select(x => x.name + "=" + System.Uri.EscapeDataString(x.value)));
            using (HttpResponseMessage response = await httpClient.GetAsync(path + "?" + query).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }
    }
}

namespace PexelsDotNetSDK.Models
{
    public class VideoPage
    {
        public List<Video> videos = new List<Video>();
    }

    public class PhotoPage
    {
        public List<Photo> photos = new List<Photo>();
    }

    public class Video
    {
        public string url;
        /// <summary>Preview picture.</summary>
        public string image;
        /// <summary>Length in seconds.</summary>
        public int duration;
        public User user;
        [JsonProperty("video_files")]
        public List<VideoFile> videoFiles = new List<VideoFile>();
    }

    public class User
    {
        public string name;
        public string url;
    }

    public class VideoFile
    {
        public int? width;
        public int? height;
        public string link;
    }

    public class Photo
    {
        public string url;
        public string photographer;
        [JsonProperty("photographer_url")]
        public string photographerUrl;
        [JsonProperty("src")]
        public Source source;
    }

    public class Source
    {
        public string medium;
        public string large;
    }
}
