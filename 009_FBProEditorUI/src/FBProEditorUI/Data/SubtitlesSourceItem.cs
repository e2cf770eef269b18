/*
 * Wraps a movie object as an entry in a subtitle source list, showing its title, start time and
 * formatted duration, and whether it already has subtitles in the chosen language.
 */
using System;
using System.Linq;
using FBProEditorUI.MovieObjects;
using FBUtils;

namespace FBProEditorUI.Data
{
    public class SubtitlesSourceItem : PrideVex.BBModelBase, ICloneable
    {
        private MovieObject _Obj;
        private FBLanguageItem _SelectedLanguage;

        public MovieObject Obj => _Obj;

        public string Title => _Obj.Title;

        public string DurationStr => FBCommon.GetDurationStr(_Obj.Duration);

        public double StartTime => _Obj.StartTime;

        /// <summary>
        /// Computed on every read from the siblings: true when any sibling is a subtitle object
        /// whose Language equals the selected language's WindowsCode, so the setter below must
        /// raise its change.
        /// </summary>
        public bool HasSubtitles => _Obj.Siblings.Any(x => x is MovieObjectSubtitle && (x as MovieObjectSubtitle).Language == _SelectedLanguage?.WindowsCode);

        public FBLanguageItem SelectedLanguage
        {
            get { return _SelectedLanguage; }
            set
            {
                if (SetProperty(ref _SelectedLanguage, value))
                    OnPropertyChanged("HasSubtitles");
            }
        }

        public SubtitlesSourceItem(MovieObject obj)
        {
            _Obj = obj;
        }

        public object Clone()
        {
            // MemberwiseClone copies only the fields, so the clone shares the same movie object
            // and language item.
            return MemberwiseClone();
        }
    }
}
