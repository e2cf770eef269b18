/*
 * Holds the cursor overlay settings: highlight on/off, highlight size, whether clicks are
 * highlighted, and two colours. Each colour exists twice: a serialized string (…ColorStored) and a
 * lazily built BBColor for editing. A change on either side is pushed to the other, through the
 * stored setters and Color_PropertyChanged. MovieObjectCursor reads these values to build its
 * mouse pointer parameters, and records in OriginalMouseTrack the raw track that smoothing starts
 * from. Clone and SetDefault extend the base behaviour so copies get their own colour objects and
 * new cursors start from fixed values.
 */
using System.Reflection;
using FBThirdPartyToolkit;
using System.ComponentModel;
using System.Windows.Media;
using BBLogLibraryCore;

namespace FBProEditorUI.MovieObjects
{
    //Movie MOCursor, also refered to as MovieObject
    public class MOCursor : MOBase
    {

        #region ShowHighLight

        private bool _ShowHighlight;

        public bool ShowHighlight
        {
            get { return _ShowHighlight; }
            set
            {
                SetProperty(ref _ShowHighlight, value);
            }
        }

        #endregion

        #region Size

        private int _Size;

        public int Size
        {
            get { return _Size; }
            set
            {
                SetProperty(ref _Size, value);
            }
        }

        /// <summary>
        /// Slider range and step values for Size; JsonIgnore keeps them out of the saved data.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public double SizeMin
        {
            get { return 20.0; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double SizeMax
        {
            get { return 100.0; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double SizeSmallChange
        {
            get { return 2.0; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double SizeLargeChange
        {
            get { return 10.0; }
        }

        #endregion

        #region HighlightColor

        private string _HighlightColorStored;
        /// <summary>
        /// This string is the persisted form of the colour. When it changes, it is parsed by the
        /// WPF ColorConverter and pushed into HighlightColor. That getter builds the BBColor from
        /// this string first if it does not exist yet.
        /// </summary>
        public string HighlightColorStored
        {
            get { return _HighlightColorStored; }
            set
            {
                if (SetProperty(ref _HighlightColorStored, value))
                    this.HighlightColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
            }
        }

        private BBColor _HighlightColor;
        [Newtonsoft.Json.JsonIgnore]
        public BBColor HighlightColor
        {
            // Built on first read from the stored string and hooked to Color_PropertyChanged, so
            // edits made to the BBColor flow back into HighlightColorStored.
            get
            {
                if (_HighlightColor == null)
                {
                    _HighlightColor = BBColor.ColorFromString(_HighlightColorStored);
                    _HighlightColor.PropertyChanged += Color_PropertyChanged;
                }
                return _HighlightColor;
            }
        }

        #endregion

        #region ClicksColor

        private string _ClicksColorStored;
        /// <summary>
        /// Same two-way pattern as HighlightColorStored, applied to the click highlight colour.
        /// </summary>
        public string ClicksColorStored
        {
            get { return _ClicksColorStored; }
            set
            {
                if (SetProperty(ref _ClicksColorStored, value))
                    this.ClicksColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
            }
        }

        private BBColor _ClicksColor;
        [Newtonsoft.Json.JsonIgnore]
        public BBColor ClicksColor
        {
            get
            {
                if (_ClicksColor == null)
                {
                    _ClicksColor = BBColor.ColorFromString(_ClicksColorStored);
                    _ClicksColor.PropertyChanged += Color_PropertyChanged;
                }
                return _ClicksColor;
            }
        }

        #endregion

        /// <summary>
        /// The two checks are separate ifs that compare references against the backing fields, so
        /// an event from any other BBColor is ignored. Writing the stored string feeds the colour
        /// back into the BBColor, and this round trip ends only if SetProperty reports no change
        /// for an equal string.
        /// </summary>
        private void Color_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AlphaColor")
            {
                var cc = sender as BBColor;
                if (cc == _HighlightColor)
                {
                    HighlightColorStored = cc.ToString();
                }
                if (cc == _ClicksColor)
                {
                    ClicksColorStored = cc.ToString();
                }
            }
        }

        #region HightlightClicks

        private bool _HightlightClicks;

        public bool HightlightClicks
        {
            get { return _HightlightClicks; }
            set
            {
                SetProperty(ref _HightlightClicks, value);
            }
        }

        #endregion

        //used by smoothed mouse pointer
        public string OriginalMouseTrack { get; set; }
        /// <summary>
        /// Both values are filled in by MovieObjectCursor.SmoothCursor on the first smoothing run,
        /// with the media name and track id from before smoothing. Later runs then start again from
        /// that raw track instead of an already smoothed one.
        /// </summary>
        public int OriginalMouseTrackId { get; set; }
        public override void UpdateParentPropertiesChanged(MOBase parentProps)
        {
            //sync cursor "speed" with movie "speed"
            base.UpdateParentPropertiesChanged(parentProps);

            // Only an MOVideo parent passes on its Speed. Any other parent type gets just the base
            // update.
            if (parentProps is MOVideo)
            {
                //hack to ensure cursor "speed" is in sync with movie "speed"
                BBLog.Info(MethodBase.GetCurrentMethod(), "Change speed for MOVideo, old: {0}, new: {1}", this.Speed, (parentProps as MOVideo).Speed);
                this.Speed = (parentProps as MOVideo).Speed;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Change speed for MOVideo, done");
            }
        }


        #region Clone 

        /// <summary>
        /// Clearing the colour caches makes the copy build fresh BBColor objects from its own
        /// stored strings and subscribe its own handler, rather than keeping BBColor references
        /// carried over from the original.
        /// </summary>
        public override object Clone()
        {
            MOCursor mo = base.Clone() as MOCursor;
            mo._HighlightColor = null;
            mo.OnPropertyChanged("HighlightColor");
            mo._ClicksColor = null;
            mo.OnPropertyChanged("ClicksColor");
            return mo;
        }

        #endregion

        #region Default value

        public override void SetDefault()
        {
            base.SetDefault();
            // Highlight starts off while click highlighting starts on. MovieObjectCursor only
            // draws clicks when both are true, so clicks stay hidden until ShowHighlight is
            // enabled. Both colours start from the same stored value.
            this.ShowHighlight = false;
            this.HightlightClicks = true;
            this.Size = 64;
            this.HighlightColorStored = "#B2FFEE56";
            this.ClicksColorStored = "#B2FFEE56";
        }
        #endregion

    }
}
