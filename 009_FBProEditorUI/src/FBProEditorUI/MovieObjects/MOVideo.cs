/*
 * A visual movie object for video that adds a corner radius property, reset to zero by SetDefault,
 * and copies playback speed from a parent that is also a video object.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.Data;
using MaterialDesignThemes.Wpf;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.MovieObjects
{
    public class MOVideo : MOVisualBase
    {
        /// <summary>
        /// This property is excluded from JSON serialization, and its getter always returns null.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public BitmapSource SourceImage { get { return null; } }

        double _CornerRadiusNum;
        public double CornerRadiusNum { get { return _CornerRadiusNum; } set { SetProperty(ref _CornerRadiusNum, value); } }

        public override void SetDefault()
        {
            // Base defaults are restored first, and the corner radius is set after them.
            base.SetDefault();
            this.CornerRadiusNum = 0;
        }

        public override void UpdateParentPropertiesChanged(MOBase parentProps)
        {
            base.UpdateParentPropertiesChanged(parentProps);

            // Speed is copied only from a MOVideo parent; for any other parent type, only the base
            // update applies.
            if (parentProps is MOVideo)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Change speed for MOVideo, old: {0}, new: {1}", this.Speed, (parentProps as MOVideo).Speed);
                this.Speed = (parentProps as MOVideo).Speed;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Change speed for MOVideo, done");
            }
        }

        public override void Scale(double? timePos, double scale)
        {
            base.Scale(timePos, scale);
            
        }
    }
}
