/*
 * Holds the cursor zoom settings: an enlargement factor, plus zoom-in and zoom-out times. Each
 * time is capped at half the owning MovieObjectCursorZoom's Duration. Slider ranges are computed
 * properties kept out of JSON; the duration ranges follow the owner's length. When the owner's
 * length changes, OnUpdateDuration must be called to re-clamp both times and refresh the range
 * bindings.
 */
using System;

namespace FBProEditorUI.MovieObjects
{
    public class MOCursorZoom : MOBase
    {

        #region Properties
        
        /// <summary>
        /// Stored without clamping; EnlargeByMin/Max only describe the editor range of 1 to 4.
        /// </summary>
        private double _EnlargeBy;

        public double EnlargeBy
        {
            get { return _EnlargeBy; }
            set
            {
                SetProperty(ref _EnlargeBy, value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double EnlargeByMin
        {
            get { return 1.0; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double EnlargeByMax
        {
            get { return 4.0; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double EnlargeBySmallChange
        {
            get { return 0.04; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double EnlargeByLargeChange
        {
            get { return 0.40; }
        }



        private double _ZoomInDuration;
        private double _ZoomOutDuration;

        public double ZoomInDuration
        {
            get { return _ZoomInDuration; }
            set
            {
                // Only the upper bound is enforced. A value below ZoomDurationMin is stored as
                // given.
                SetProperty(ref _ZoomInDuration, Math.Min(value, ZoomDurationMax));
            }
        }

        public double ZoomOutDuration
        {
            get { return _ZoomOutDuration; }
            set
            {
                SetProperty(ref _ZoomOutDuration, Math.Min(value, ZoomDurationMax));
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double ZoomDurationMin
        {
            get { return 0.0; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double ZoomDurationMax
        {
            // With no owner the cap is effectively removed. With an owner, zoom-in and zoom-out
            // can each fill at most half the clip, e.g. Duration 6 gives a maximum of 3 for each.
            get
            {
                if (Owner == null)
                    return double.MaxValue;
                else
                    return (Owner as MovieObjectCursorZoom).Duration/2.0;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double ZoomDurationSmallChange
        {
            // Steps scale with the cap, e.g. a maximum of 3 gives steps of 0.03 and 0.3.
            get { return ZoomDurationMax / 100.0; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double ZoomDurationLargeChange
        {
            get { return ZoomDurationMax / 10.0; }
        }

        /// <summary>
        /// Reassigning the fields through the setters re-applies the current cap. For example,
        /// times of 2 and 2 with a new Duration of 3 both become 1.5. The four notifications then
        /// refresh the range values that depend on Duration.
        /// </summary>
        public void OnUpdateDuration()
        {
            ZoomInDuration = _ZoomInDuration;
            ZoomOutDuration = _ZoomOutDuration;
            OnPropertyChanged("ZoomDurationMin");
            OnPropertyChanged("ZoomDurationMax");
            OnPropertyChanged("ZoomDurationSmallChange");
            OnPropertyChanged("ZoomDurationLargeChange");
        }

        #endregion

        #region Clone 

        public override object Clone()
        {
            return base.Clone() as MOCursorZoom;
        }

        #endregion

        #region Default value

        public override void SetDefault()
        {
            base.SetDefault();
            // These times are clamped against whatever owner exists at this point; with no owner,
            // 1 is kept as is.
            this.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Free;
            EnlargeBy = 2;
            ZoomInDuration = 1;
            ZoomOutDuration = 1;
        }

        #endregion

    }
}
