/*
 * Wraps one Pexels search result, either a video or a photo, and exposes the fields the editor
 * needs through properties that branch on which one was given. Each constructor sets only one of
 * the two, so IsVideo and IsImage are exclusive and the other field stays null. DownloadUrl
 * chooses a video file size from the editor's 4K setting.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using PrideVex;
using FBUtils;
using FBEditorCore;
using FBProEditorUI.MovieObjects;
using PexelsDotNetSDK;
using System.Net.Http;
using PexelsDotNetSDK.Models;
using BBLogLibraryCore;
using System.Windows;
using Newtonsoft.Json;

namespace FBProEditorUI.Data
{
    public class PexelsItem
    {
        /// <summary>
        /// Exactly one of these is non-null, depending on which constructor was used.
        /// </summary>
        PexelsDotNetSDK.Models.Video Video;
        PexelsDotNetSDK.Models.Photo Photo;

        App app => (App)Application.Current;

        public UsageStatAction UsageStatAction
        {
            get => IsVideo ? UsageStatAction.EditorStockVideosAdded : UsageStatAction.EditorStockImagesAdded;
        }

        public bool IsVideo => Video != null;
        public bool IsImage => Photo != null;

        public string Thumb
        {
            get => IsVideo ? Video.image : Photo.source.medium;
        }

        public double Duration
        {
            // Photos have no length of their own and take the default object duration.
            get => IsVideo ? Video.duration : MOManager.DefaultObjectDuration;
        }

        public string DurationStr
        {
            get => FBUtils.FBCommon.GetDurationStr (Duration);
        }

        public string UserName
        {
            get => IsVideo ? Video.user.name : Photo.photographer;
        }

        public string UserUrl
        {
            get => IsVideo ? Video.user.url : Photo.photographerUrl;
        }

        public string PexelsUrl
        {
            get => IsVideo ? Video.url : Photo.url;
        }

        public string DownloadUrl
        {
            get
            {
                if (IsVideo)
                {
                    // Upper limit on the shorter side of the frame: 2160 when 4K downloads are
                    // enabled, otherwise 1080.
                    int              size  = app.editorSettings.Download4KVideo ? 2160: 1080;

                    // Picks the largest file whose shorter side fits the limit and skips files
                    // without dimensions. Example with limit 1080 and files 1280x720, 1920x1080,
                    // 3840x2160: the shorter sides are 720, 1080 and 2160, so 1920x1080 is chosen.
                    var file = Video.videoFiles.Where (x => x.width.HasValue && x.height.HasValue && Math.Min (x.width.Value, x.height.Value) <= size).MaxBy (x => Math.Min (x.width.Value, x.height.Value));
                    if (file == null)
                    {
                        // When no file qualifies, falls back to the first listed file; with no
                        // files at all, the result is null.
                        file = Video.videoFiles.FirstOrDefault ();
                    }
                    return file?.link;
                }
                else
                {
                    return Photo.source.large;
                }
            }
        }

        public TFBMovieObjectType MOType
        {
            get => IsVideo ? TFBMovieObjectType.BitmapVideo :TFBMovieObjectType.BitmapImage;
        }

        public PexelsItem (Video video)
        {
            Video = video;
        }

        public PexelsItem (Photo photo)
        {
            Photo  = photo;
        }
    }
}
