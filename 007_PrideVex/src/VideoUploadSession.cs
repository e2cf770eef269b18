/*
 * Tracks one video upload session in public fields. Its state is derived from those fields on each
 * read, and Clone gives a shallow copy.
 */
using System;

namespace PrideVex
{
    /// <summary>
    /// Сессия загрузки видео
    /// </summary>
    public class VideoUploadSession: ICloneable
    {
        public string VideoId;
        public string SessionData;
        public long StartOffset;
        public long EndOffset;
        public VideoSessionError Error;

        public VideoSessionState State
        {
            get
            {
                if (string.IsNullOrEmpty(VideoId) || string.IsNullOrEmpty(SessionData)) return VideoSessionState.Invalid;
                if (StartOffset == 0) return VideoSessionState.Init;
                // Init is checked first, so a zero StartOffset is Init even when EndOffset is
                // zero. For example, offsets 100 and 500 give Progress, while 500 and 500 give
                // Complete.
                return StartOffset < EndOffset ? VideoSessionState.Progress : VideoSessionState.Complete;
            }
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
