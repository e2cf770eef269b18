namespace FBProEditorUI.MovieObjects
{
    /// <summary>
    /// A blur movie object.
    /// </summary>
    /// <seealso cref="FBProEditorUI.MovieObjects.MOVisualBase" />
    public class MOBlur : MOVisualBase
    {
        /// <summary>
        /// Gets or sets the kind of blur.
        /// </summary>
        public MOBlurKind Kind { get; set; }

        /// <summary>
        /// Gets a value indicating whether the blur is a pixelate.
        /// </summary>
        public bool IsPixelate
        {
            // True for both pixelate shapes. Every other kind counts as a blur.
            get { return (Kind == MOBlurKind.RectPixelate || Kind == MOBlurKind.EllipsePixelate); }
        }

        /// <summary>
        /// The is smart blur.
        /// </summary>
        private bool _IsSmartBlur;
        /// <summary>
        /// Gets or sets a value indicating whether is smart blur is used.
        /// </summary>
        /// <value>
        /// <c>true</c> if [smart blur]; otherwise, <c>false</c>.
        /// </value>
        public bool IsSmartBlur
        {
            get { return _IsSmartBlur; }
            // Turning this on freezes Strength and PixelateSize, because their setters ignore
            // writes while it is true.
            set { SetProperty(ref _IsSmartBlur, value); }
        }

        /// <summary>
        /// <see cref="Strength"/>.
        /// </summary>
        private int _Strength;
        /// <summary>
        /// Gets or sets the strength of the blur when not <see cref="IsSmartBlur" />.
        /// </summary>
        /// <value>
        /// The strength.
        /// </value>
        public int Strength
        {
            get { return _Strength; }
            set
            {
                // A write while IsSmartBlur is true is silently dropped and raises no
                // notification. Set Strength before enabling smart blur.
                if (!IsSmartBlur)
                {
                    SetProperty(ref _Strength, value);
                }
            }
        }

        /// <summary>
        /// Gets the minimum value of <see cref="Strength" />.
        /// </summary>
        /// <value>
        /// The minimum value of <see cref="Strength"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int StrengthMin
        {
            // The range limits here and below are UI slider bounds that are never serialized. The
            // setters do not enforce them.
            get { return 1; }
        }

        /// <summary>
        /// Gets the maximum value of <see cref="Strength" />.
        /// </summary>
        /// <value>
        /// The maximum value of <see cref="Strength"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int StrengthMax
        {
            get { return 16; }
        }

        /// <summary>
        /// Gets the small change of <see cref="Strength" />.
        /// </summary>
        /// <value>
        /// The small change of <see cref="Strength"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int StrengthSmallChange
        {
            get { return 1; }
        }

        /// <summary>
        /// Gets the large change of <see cref="Strength" />.
        /// </summary>
        /// <value>
        /// The large change of <see cref="Strength"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int StrengthLargeChange
        {
            get { return 2; }
        }

        /// <summary>
        /// <see cref="PixelateSize"/>.
        /// </summary>
        private int _PixelateSize;
        /// <summary>
        /// Gets or sets the pixelate size of the blur when not <see cref="IsSmartBlur" />.
        /// </summary>
        /// <value>
        /// The pixelate size.
        /// </value>
        public int PixelateSize
        {
            get { return _PixelateSize; }
            set
            {
                // The same smart-blur gate applies as for Strength.
                if (!IsSmartBlur)
                {
                    SetProperty(ref _PixelateSize, value);
                }
            }
        }

        /// <summary>
        /// Gets the minimum value of <see cref="PixelateSize" />.
        /// </summary>
        /// <value>
        /// The minimum value of <see cref="PixelateSize"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int PixelateSizeMin
        {
            // The allowed range is 4 to 48 in steps of 1, or 4 for a large change.
            get { return 4; }
        }

        /// <summary>
        /// Gets the maximum value of <see cref="PixelateSize" />.
        /// </summary>
        /// <value>
        /// The maximum value of <see cref="PixelateSize"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int PixelateSizeMax
        {
            get { return 48; }
        }

        /// <summary>
        /// Gets the small change of <see cref="PixelateSize" />.
        /// </summary>
        /// <value>
        /// The small change of <see cref="PixelateSize"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int PixelateSizeSmallChange
        {
            get { return 1; }
        }

        /// <summary>
        /// Gets the large change of <see cref="PixelateSize" />.
        /// </summary>
        /// <value>
        /// The large change of <see cref="PixelateSize"/>.
        /// </value>
        [Newtonsoft.Json.JsonIgnore]
        public int PixelateSizeLargeChange
        {
            get { return 4; }
        }

        /// <summary>
        /// Sets the default properties of this movie object.
        /// </summary>
        public override void SetDefault()
        {
            base.SetDefault();
            // These only take effect if IsSmartBlur is still false at this point.
            Strength = 8;
            PixelateSize = 8;
        }
    }
}
