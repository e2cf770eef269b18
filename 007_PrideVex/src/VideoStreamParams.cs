/*
 * Plain data holder for a video's id, URL and key, with no logic.
 */
namespace PrideVex
{
    public class VideoStreamParams
    {
        public string VideoId;
        public string URL;
        public string Key;
    }
}
