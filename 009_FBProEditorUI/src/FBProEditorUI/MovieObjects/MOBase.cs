/*
 * Base model for every movie-object property set. It is cloneable and serialized with Json.NET,
 * except members marked JsonIgnore. Owner links the model back to its MovieObject, and through it
 * reaches the editor core, main parameters and the owner's minimum speed. The constructor calls
 * the virtual SetDefault, so a derived override runs before that class's own constructor body.
 * Speed is edited through SpeedCommand, which accepts only values in the SpeedMin to SpeedMax
 * range and then calls the overridable OnSpeed.
 */
using PrideVex;
using FBProEditorUI.Data;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Linq;
using Newtonsoft.Json;

namespace FBProEditorUI.MovieObjects
{
    public class MOBase : BBModelBase, ICloneable
    {
        /// <summary>
        /// Notifies a property whose value was derived from another one; PropertyChanged carries no old value.
        /// </summary>
        protected void OnPropertyChanged(string propertyName, object oldValue)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// SetProperty that, when the value changed, also notifies the property derived from it.
        /// </summary>
        protected bool SetPropertyWithNotify<T>(ref T field, T value, string derivedPropertyName, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName))
                return false;
            OnPropertyChanged(derivedPropertyName);
            return true;
        }

        #region Common Properties

        /// <summary>
        /// A back-reference kept out of JSON. While it is null, EditorCore and MainParams return
        /// null and SpeedMin falls back to 0.1.
        /// </summary>
        [JsonIgnore]
        public MovieObject Owner;

        public Guid GroupId { get; set; }
        public MovieObjectUISubType SubType { get; set; }

        public MovieObjectFixedLengthAlignment FixedLengthAlignment { get; set; }
        public double FixedLength { get; set; }
        /// <summary>
        /// True only for a positive length with a real alignment. For example, FixedLength 3 with
        /// alignment Free gives false, and FixedLength 0 with any alignment gives false.
        /// </summary>
        public bool HasFixedLength { get { return FixedLength > 0 && FixedLengthAlignment != MovieObjectFixedLengthAlignment.Undefined && FixedLengthAlignment != MovieObjectFixedLengthAlignment.Free; } }
        public double FixedLengthShift { get; set; }

        public int DepthOrder { get; set; }

        public string SourceFileName { get; set; }

        public Boolean Loop { get; set; }

        #endregion

        #region Common Calculated Data

        [JsonIgnore]
        protected FBProEditorUI.Data.VideoEditorCore EditorCore { get { return Owner?.EditorCore; } }
        [JsonIgnore]
        protected FBProEditorUI.Data.MainParams MainParams { get { return Owner?.moManager.MainParams; } }

		#endregion

		#region Speed

		[JsonIgnore]
		public double SpeedMin { get { return Math.Max(Owner?.GetMinSpeed() ?? 0, 0.1); } }
		[JsonIgnore]
		public double SpeedMax { get { return 16; } }
		[JsonIgnore]
		public double SpeedSmallChange { get { return 0.2; } }
		[JsonIgnore]
		public double SpeedLargeChange { get { return 1; } }

		private double _Speed;
        public double Speed { get { return _Speed; } set { SetProperty(ref _Speed, value); } }

        private BBRelayCommand _SpeedCommand;
        public BBRelayCommand SpeedCommand
        {
            get
            {
                if (_SpeedCommand == null)
                {
                    // The parameter is parsed with the invariant culture, so "1.5" reads the same
                    // in every locale. CanExecute repeats the conversion and rejects anything
                    // outside the range. For example, 0.05 or 20 is refused, and a null parameter
                    // converts to 0 and is refused too.
                    _SpeedCommand = new BBRelayCommand((x) =>
                    {
                        OnSpeed(Convert.ToDouble(x, CultureInfo.InvariantCulture));
                    }, (y) =>
                    {
                        return (Convert.ToDouble(y, CultureInfo.InvariantCulture) >= SpeedMin && Convert.ToDouble(y, CultureInfo.InvariantCulture) <= SpeedMax);
                    });
                }
                return _SpeedCommand;
            }
        }

		#endregion

		#region Init

		/// <summary>
		/// SetDefault is virtual, so derived defaults are applied here, before any derived
		/// constructor body runs.
		/// </summary>
		public MOBase()
        {
            SetDefault();
        }

        public virtual object Clone()
        {
            // The copy is shallow: Owner and GroupId are shared with the source. The cached
            // command is dropped so the clone builds one bound to itself.
            var clone = MemberwiseClone() as MOBase;
            clone._SpeedCommand = null;
            return clone;
        }

        public virtual void SetDefault()
        {
            DepthOrder = 0;
            Speed = 1;
            // Each call draws a new Guid, so a fresh object starts in a group of its own.
            GroupId = Guid.NewGuid();
        }

        #endregion

        #region Update

        /// <summary>
        /// Empty hooks that derived objects override. UpdateParentPropertiesChanged receives the
        /// parent's properties.
        /// </summary>
        public virtual void UpdateProperties()
        {
        }

        public virtual void UpdateParentPropertiesChanged(MOBase parentProps)
        {
        }

        /// <summary>
        /// Reached from SpeedCommand after range checking. Overrides can react to speed changes
        /// beyond just storing the value.
        /// </summary>
        protected virtual void OnSpeed(double speed)
        {
            Speed = speed;
        }

        #endregion

        #region Static

        /// <summary>
        /// Encodes the bitmap as a single-frame PNG and writes it at the stream's current position.
        /// The caller keeps ownership of the stream.
        /// </summary>
        public static void WriteBitmapToStream(BitmapSource bmp, Stream stream)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(stream);
			BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion
    }
}
