/*
 * Models for inserting emojis and Giphy search results; GiphyItem wraps one search result with its
 * kind and a duration that only grows.
 */
using System;
using System.Linq;
using System.Threading;
using PrideVex;
using PrideVex.Social;
using BBLogLibraryCore;
using FBUtils;
using FBEditorCore;
using FBProEditorUI.MovieObjects;
using System.Windows;

namespace FBProEditorUI.Data
{
    public class EmojiItem
    {
        public string Emoji { get; set; }
        public string[] Tags { get; set; }
    }

    public class GiphyItem
    {
        public CancellationTokenSource cancelToken;   // переменная для формирования событий отмены 

        public string Thumb => Data.previewUrl;
        public ImageSearchData Data { get; private set; }
        public ImageSearchKind Kind { get; private set; }

        double _Duration = 0;

        /// <summary>
        /// Zero until SetDuration receives a positive value, so items with no duration set use the
        /// default object duration.
        /// </summary>
        public double Duration => _Duration > 0 ? _Duration : MOManager.DefaultObjectDuration;

        /// <summary>
        /// Keeps the largest value seen: SetDuration(3) followed by SetDuration(1) leaves 3.
        /// </summary>
        public void SetDuration (double value)
        {
            _Duration = Math.Max (_Duration, value);
        }

        /// <summary>
        /// Any kind other than GIF is counted as a sticker.
        /// </summary>
        public UsageStatAction UsageStatAction => (Kind == ImageSearchKind.GIF) ? UsageStatAction.EditorGifsAdded : UsageStatAction.EditorStickersAdded;

        public GiphyItem (ImageSearchData data, ImageSearchKind kind)
        {
            Data = data;
            Kind = kind;
        }
    }

}
