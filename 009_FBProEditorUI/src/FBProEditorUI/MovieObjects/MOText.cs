using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBThirdPartyToolkit;
using FBProEditorUI.Data;
using FBProEditorUI.Properties;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FBProEditorUI.MovieObjects {
    public class MOText : MOVisualBase {
        private string _Text;
        private TextAlignment _TextAlignment;
        private string _Font;
        private double _FontSize;
        private double _LineHeightF;
        private bool _FontSizeStrReset;
        private FontWeight _FontWeight;
        private FontStyle _FontStyle;
        private string _Foreground;
        private BBColor _ForegroundColor;
        private string _Background;
        private BBColor _BackgroundColor;
        private bool _ShowBorder;
        private Thickness _Padding;
        private CornerRadius _CornerRadius;
        private bool _DropShadow;
        /// <summary>
        /// Stored shadow color (with A channel) changed by apply color to all button.
        /// </summary>
        private string _ShadowColorStored;
        /// <summary>
        /// The shadow color used by shadow effect or InGame rendering.
        /// Synchorize to <see cref="_ShadowColorStored"/>.
        /// </summary>
        private BBColor _ShadowColor;
        /// <summary>
        /// Equivalent to DropShadowEffect.BlurRadius.
        /// </summary>
        private double _ShadowBlurRadius;
        /// <summary>
        /// Equivalent to DropShadowEffect.Direction.
        /// </summary>
        private double _ShadowDirection;
        /// <summary>
        /// Equivalent to DropShadowEffect.ShadowDepth.
        /// </summary>
        private double _ShadowDepth;
        private DropShadowEffect _DropShadowEffect;
        /// <summary>
        /// Stores the Margin currently applied/calculated using the current DropShadowEffect.
        /// </summary>
        private Thickness? _ShadowMargin;
        /// <summary>
        /// Edit mode for text editor. Some properties, like X, Y, Width, Rotation, and duration are not editable. will be disabled. This also causes Player preview to hide this object.
        /// </summary>
        private bool _TextEditMode;

        /* All FBPro text properties starting here */

        /// <summary>
        /// The text showed by text block.
        /// You can use symbols like \n or \t.
        /// </summary>
        public string Text {
            get => _Text;
            set => SetProperty(ref _Text, value);
        }
        /// <summary>
        /// How text alignment within the text block will be drawn and positioned.
        /// </summary>
        public TextAlignment TextAlignment {
            get => _TextAlignment;
            set {
                if (SetProperty(ref _TextAlignment, value)) {
                    OnPropertyChanged("Alignment");
                }
            }
        }
        /// <summary>
        /// How text block is positioned in the visual block (Not text alignment in text block).
        /// </summary>
        [JsonIgnore]
        public HorizontalAlignment Alignment {
            get {
                switch (TextAlignment) {
                    case TextAlignment.Left:
                        return HorizontalAlignment.Left;
                    case TextAlignment.Right:
                        return HorizontalAlignment.Right;
                    case TextAlignment.Justify:
                        return HorizontalAlignment.Stretch;
                    default:
                        return HorizontalAlignment.Center;
                }
            }
        }
        /// <summary>
        /// The (system) font used by text block.
        /// </summary>
        public string Font {
            get => _Font;
            set {
                if (SetProperty(ref _Font, value)) {
                    OnPropertyChanged("FontFamily");
                    OnPropertyChanged("LineHeight");
                    OnPropertyChanged("TextBlockMargin");
                }
            }
        }
        [JsonIgnore]
        public System.Windows.Media.FontFamily FontFamily {
            // This returns null when no family's name matches Font.
            get => MainParams.FontFamilies.FirstOrDefault(x => MainParams.GetFontFamilyName(x) == Font);
            set => Font = MainParams.GetFontFamilyName(value);
        }
        /// <summary>
        /// The size of text.
        /// </summary>
        public double FontSize {
            get => _FontSize;
            set {
                if (SetProperty(ref _FontSize, value)) {
                    OnPropertyChanged("FontSizeStr");
                    OnPropertyChanged("LineHeight");
                    OnPropertyChanged("TextBlockMargin");
                }
            }
        }
        /// <summary>
        /// The line height of text block, in percentage, ranging from 0 to infinity.
        /// In actual drawing, the line height of text block will be adjusted to be exactly divided in visual block.
        /// </summary>
        public double LineHeightF {
            get => _LineHeightF;
            set {
                if (SetProperty(ref _LineHeightF, value)) {
                    OnPropertyChanged("LineHeight");
                    OnPropertyChanged("TextBlockMargin");
                }
            }
        }
        /// <summary>
        /// If the font name matches no family, the line spacing falls back to 1.
        /// </summary>
        private double FontLineHeight => (FontFamily?.LineSpacing ?? 1) * FontSize;
        [JsonIgnore]
        public double LineHeight => FontLineHeight * LineHeightF;
        [JsonIgnore]
        public Thickness TextBlockMargin {
            get {
                // This splits the extra line height evenly above and below. For example, a
                // FontLineHeight of 60 with LineHeightF 1.5 gives a LineHeight of 90, which shifts
                // the top by +15 and the bottom by -15.
                var extra = (LineHeight - FontLineHeight) / 2;
                return new Thickness(0, extra, 0, -extra);
            }
        }
        /// <summary>
        /// The string used by text box that edits <see cref="FontSize"/>.
        /// </summary>
        [JsonIgnore]
        public string FontSizeStr {
            get => _FontSizeStrReset ? "" : ((int)FontSize).ToString();
            set {
                // Input is only accepted if it parses and lies between 5 and 1000. Anything else
                // leaves FontSize unchanged.
                if (double.TryParse(value, out double res) && res >= 5 && res <= 1000) {
                    FontSize = res;
                } else {
                    // clear _FontSizeStr in the UI
                    _FontSizeStrReset = true;
                    OnPropertyChanged("FontSizeStr");
                    // restore FontSizeStr to original value
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        _FontSizeStrReset = false;
                        OnPropertyChanged("FontSizeStr");
                    }));
                }
            }
        }
        /// <summary>
        /// The weight of text.
        /// </summary>
        public System.Windows.FontWeight FontWeight {
            get => _FontWeight;
            set {
                if (SetProperty(ref _FontWeight, value)) {
                    OnPropertyChanged("IsBold");
                }
            }
        }
        /// <summary>
        /// Determines if the font weigth is bold.
        /// </summary>
        [JsonIgnore]
        public bool IsBold {
            get => FontWeight == FontWeights.Bold;
            set => FontWeight = value ? FontWeights.Bold : FontWeights.Normal;
        }
        /// <summary>
        /// The italic property of text.
        /// </summary>
        public System.Windows.FontStyle FontStyle {
            get => _FontStyle;
            set {
                if (SetProperty(ref _FontStyle, value)) {
                    OnPropertyChanged("IsItalic");
                }
            }
        }
        /// <summary>
        /// Determines if the font style is italic.
        /// </summary>
        [JsonIgnore]
        public bool IsItalic {
            get => FontStyle == System.Windows.FontStyles.Italic;
            set => FontStyle = value ? FontStyles.Italic : FontStyles.Normal;
        }
        /// <summary>
        /// The color of text.
        /// </summary>
        public string Foreground {
            get => _Foreground;
            set {
                if (SetProperty(ref _Foreground, value)) {
                    // Keeps the editing colour object in step with the stored string. An
                    // unparsable string throws from ColorConverter after the field has already
                    // been set.
                    ForegroundColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
                }
            }
        }
        /// <summary>
        /// The color (with A channel) of text used in control editing.
        /// </summary>
        [JsonIgnore]
        public BBColor ForegroundColor {
            get {
                if (_ForegroundColor == null) {
                    _ForegroundColor = BBColor.ColorFromString(_Foreground);
                    _ForegroundColor.PropertyChanged += Color_PropertyChanged;
                }
                return _ForegroundColor;
            }
        }
        /// <summary>
        /// This is the reverse path: an edit to a colour object writes back its string. Because
        /// SetProperty stops on equal values, the round trip between string and colour ends after
        /// one pass.
        /// </summary>
        private void Color_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(BBColor.AlphaColor)) {
                var color = sender as BBColor;
                if (color == _ForegroundColor) {
                    Foreground = color.ToString();
                } else if (color == _BackgroundColor) {
                    Background = color.ToString();
                } else if (color == _ShadowColor) {
                    ShadowColorStored = color.ToString();
                }
            }
        }
        /// <summary>
        /// The background color (with A channel) of text box.
        /// 
        /// This property can not be applied to all button in the control property editor.
        /// </summary>
        public string Background {
            get => _Background;
            set {
                if (SetProperty(ref _Background, value)) {
                    BackgroundColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
                }
            }
        }
        /// <summary>
        /// The background color (with A channel) of text box.
        /// </summary>
        [JsonIgnore]
        public BBColor BackgroundColor {
            get {
                if (_BackgroundColor == null) {
                    _BackgroundColor = BBColor.ColorFromString(_Background);
                    _BackgroundColor.PropertyChanged += Color_PropertyChanged;
                }
                return _BackgroundColor;
            }
        }
        /// <summary>
        /// Show the border of text block.
        /// </summary>
        public bool ShowBorder {
            get => _ShowBorder;
            set {
                // The old PaddingBorder is captured before the change, so that the notification
                // can carry the previous value.
                var oldPaddingBorder = PaddingBorder;
                if (SetProperty(ref _ShowBorder, value)) {
                    ResetDropShadowEffect();
                    OnPropertyChanged("PaddingBorder", oldPaddingBorder);
                }
            }
        }
        /// <summary>
        /// The thickness between border and text block, in four directions.
        /// This can only be applied to all button in the control property editor.
        /// </summary>
        public Thickness Padding {
            get => _Padding;
            set {
                var oldPaddingBorder = PaddingBorder;
                if (SetProperty(ref _Padding, value)) {
                    OnPropertyChanged("PaddingNum");
                    OnPropertyChanged("PaddingBorder", oldPaddingBorder);
                }
            }
        }
        [JsonIgnore]
        public double PaddingMin => 0;
        [JsonIgnore]
        public double PaddingMax => 300;
        [JsonIgnore]
        public double PaddingSmallChange => 2;
        [JsonIgnore]
        public double PaddingLargeChange => 10;
        /// <summary>
        /// The value of Padding. If <see cref="ShowBorder"/> is false, then noop.
        /// </summary>
        [JsonIgnore]
        public Thickness PaddingBorder => ShowBorder ? _Padding : new Thickness();
        /// <summary>
        /// The distance of text between border and text, in pixels. This can only be applied to all button in the control property editor.
        /// </summary>
        [JsonIgnore]
        public double PaddingNum {
            get => _Padding.Left;
            set {
                // The comparison uses a local copy, so SetProperty does not write the field.
                // Setting the value applies it uniformly to all four sides and discards any
                // per-side values.
                var paddingNum = _Padding.Left;
                if (SetProperty(ref paddingNum, value)) {
                    Padding = new Thickness(value);
                }
            }
        }
        /// <summary>
        /// The corner radius of text box.
        /// This can only be applied to all button in the control property editor.
        /// </summary>
        public CornerRadius CornerRadius {
            get => _CornerRadius;
            set {
                if (SetProperty(ref _CornerRadius, value)) {
                    OnPropertyChanged("CornerRadiusNum");
                }
            }
        }
        [JsonIgnore]
        public double CornerRadiusNum {
            get => _CornerRadius.TopLeft;
            set {
                // As with PaddingNum, setting the value replaces all four corners with one radius.
                var cornerRadiusNum = _CornerRadius.TopLeft;
                if (SetProperty(ref cornerRadiusNum, value)) {
                    CornerRadius = new CornerRadius(value);
                }
            }
        }
        [JsonIgnore]
        public double CornerRadiusMin => 0;
        [JsonIgnore]
        public double CornerRadiusMax => 120;
        [JsonIgnore]
        public double CornerRadiusSmallChange => 2;
        [JsonIgnore]
        public double CornerRadiusLargeChange => 6;
        /// <summary>
        /// Shows text shadow.
        /// </summary>
        public bool DropShadow {
            get => _DropShadow;
            set {
                if (SetProperty(ref _DropShadow, value)) {
                    ResetDropShadowEffect();
                }
            }
        }
        /// <summary>
        /// The shadow color (with A channel) of text.
        /// </summary>
        public string ShadowColorStored {
            get => _ShadowColorStored;
            set {
                if (SetProperty(ref _ShadowColorStored, value)) {
                    ShadowColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
                    ResetDropShadowEffect();
                }
            }
        }
        /// <summary>
        /// The shadow color (with A channel) of text used in control editing.
        /// </summary>
        [JsonIgnore]
        public BBColor ShadowColor {
            get {
                if (_ShadowColor == null) {
                    _ShadowColor = BBColor.ColorFromString(_ShadowColorStored);
                    _ShadowColor.PropertyChanged += Color_PropertyChanged;
                }
                return _ShadowColor;
            }
        }
        /// <summary>
        /// The blur radius of text shadow.
        /// </summary>
        public double ShadowBlurRadius {
            get => _ShadowBlurRadius;
            set {
                if (SetProperty(ref _ShadowBlurRadius, value)) {
                    ResetDropShadowEffect();
                }
            }
        }
        [JsonIgnore]
        public double ShadowBlurMin => 0;
        [JsonIgnore]
        public double ShadowBlurMax => 40;
        [JsonIgnore]
        public double ShadowBlurSmallChange => 2;
        [JsonIgnore]
        public double ShadowBlurLargeChange => 4;
        /// <summary>
        /// The angle of text shadow.
        /// </summary>
        public double ShadowDirection {
            get => _ShadowDirection;
            set {
                if (SetProperty(ref _ShadowDirection, value)) {
                    ResetDropShadowEffect();
                }
            }
        }
        [JsonIgnore]
        public double ShadowDirectionMin => 0;
        [JsonIgnore]
        public double ShadowDirectionMax => 360;
        [JsonIgnore]
        public double ShadowDirectionSmallChange => 1;
        [JsonIgnore]
        public double ShadowDirectionLargeChange => 9;
        /// <summary>
        /// The distance of text shadow.
        /// </summary>
        public double ShadowDepth {
            get => _ShadowDepth;
            set {
                if (SetProperty(ref _ShadowDepth, value)) {
                    ResetDropShadowEffect();
                }
            }
        }
        [JsonIgnore]
        public double ShadowDepthMin => 0;
        [JsonIgnore]
        public double ShadowDepthMax => 50;
        [JsonIgnore]
        public double ShadowDepthSmallChange => 2;
        [JsonIgnore]
        public double ShadowDepthLargeChange => 5;
        /// <summary>
        /// Dropping the cached effect also drops the margin derived from it. Both are rebuilt
        /// lazily from the current shadow properties on the next read.
        /// </summary>
        private void ResetDropShadowEffect() {
            if (_DropShadowEffect != null) {
                _DropShadowEffect = null;
            }
            ResetShadowMargin();
            OnPropertyChanged("DropShadowEffectText");
            OnPropertyChanged("DropShadowEffectBorder");
        }
        private DropShadowEffect GetDropShadowEffect() {
            if (_DropShadowEffect == null) {
                _DropShadowEffect = new DropShadowEffect {
                    Color = ShadowColor.Color,
                    BlurRadius = ShadowBlurRadius,
                    Direction = ShadowDirection,
                    ShadowDepth = ShadowDepth,
                    Opacity = ShadowColor.Alpha / 255.0
                };
            }
            return _DropShadowEffect;
        }
        [JsonIgnore]
        public DropShadowEffect DropShadowEffectText => DropShadow && !ShowBorder ? GetDropShadowEffect() : null;
        [JsonIgnore]
        public DropShadowEffect DropShadowEffectBorder => DropShadow && ShowBorder ? GetDropShadowEffect() : null;
        public void ResetShadowMargin() {
            if (_ShadowMargin != null){
                _ShadowMargin = null;
            }
            OnPropertyChanged("ShadowMargin");
        }
        private Thickness GetShadowMargin() {
            if (_ShadowMargin == null) {
                _ShadowMargin = PrideVex.BBUtils.GetShadowMargin(GetDropShadowEffect());
                // Each side is rounded up to whole pixels so that the shadow is not clipped by a
                // fractional margin.
                _ShadowMargin = new Thickness(Math.Ceiling(_ShadowMargin.Value.Left), Math.Ceiling(_ShadowMargin.Value.Top), Math.Ceiling(_ShadowMargin.Value.Right), Math.Ceiling(_ShadowMargin.Value.Bottom));
            }
            return _ShadowMargin.Value;
        }
        [JsonIgnore]
        public Thickness ShadowMargin {
            // When DropShadow is false, the margin is zero even if a cached value exists.
            get {
                var shadowMargin = new Thickness();
                if (DropShadow) {
                    shadowMargin = GetShadowMargin();
                }
                return shadowMargin;
            }
        }
        [JsonIgnore]
        public bool TextEditMode {
            get => _TextEditMode;
            set {
                if (SetProperty(ref _TextEditMode, value)) {
                    // TextEditManager.PlayerPreviewSourceChanged does not trigger for a slightly changed video timeline.
                    Owner.Enabled = !_TextEditMode;
                    EditorCore.RefreshAsync();
                }
            }
        }
        /// <summary>
        /// Origin without Shadow, used by WPF visual.
        /// </summary>
        public Point OriginNoShadow { get; set; }
        /// <summary>
        /// Size without Shadow, used by WPF visual. Populated in <see cref="RenderToImage(bool)"/>.
        /// </summary>
        public Size SizeNoShadow { get; set; }
        internal Point GetOrigin() {
            // The shadowed top-left is first rotated around the unshadowed centre, which is where
            // the visual is drawn. It is then unrotated around the shadowed centre, so that Origin
            // describes an unrotated box that rotates onto the same place.
            Point topleft = new Point(OriginNoShadow.X - ShadowMargin.Left, OriginNoShadow.Y - ShadowMargin.Top);
            Size size = GetSize();
            // The centre of the shadowed box is rotated along with its corner, and it becomes the
            // pivot for undoing the rotation.
            Point center = new Point(topleft.X + size.Width / 2, topleft.Y + size.Height / 2);
            RotateTransform rotateTransform1 = new RotateTransform(Angle,
                OriginNoShadow.X + SizeNoShadow.Width / 2,
                OriginNoShadow.Y + SizeNoShadow.Height / 2);
            topleft = rotateTransform1.Transform(topleft);
            center = rotateTransform1.Transform(center);
            RotateTransform rotateTransform2 = new RotateTransform(-Angle, center.X, center.Y);
            topleft = rotateTransform2.Transform(topleft);
            return topleft;
        }
        internal Size GetSize() {
            // The shadow margin is added on all four sides, so a margin of zero when DropShadow is
            // false makes this equal to SizeNoShadow.
            return new Size(SizeNoShadow.Width + ShadowMargin.Left + ShadowMargin.Right, SizeNoShadow.Height + ShadowMargin.Top + ShadowMargin.Bottom);
        }
        /// <summary>
        /// Get visual transform.
        /// </summary>
        private Transform GetVisualTransform() {
            // The rotation is about the centre of the unshadowed box in local coordinates, and it
            // is applied before the translation, so the box turns in place and then moves to
            // OriginNoShadow.
            TransformGroup tf = new TransformGroup {
                Children = {
                    new RotateTransform (Angle,
                        SizeNoShadow.Width / 2,
                        SizeNoShadow.Height / 2),
                    new TranslateTransform (OriginNoShadow.X,
                        OriginNoShadow.Y)
                }
            };
            tf.Freeze();
            return tf;
        }
        /// <summary>
        /// Get the visual path points of this text visual, with transformations and shadow based on the parameter. Does not consider visibility.
        /// This is cached if parameters does not change.
        /// </summary>
        /// <param name="timePos">If boundRect is to be used for multi-selection, set to null. Otherwise set to a video time to have calculation line up with visual preview.</param>
        /// <returns>All visual path points</returns>
        protected override System.Windows.Media.Geometry GetBoundingPath(double? timePos = null) {
            // The cached geometry is only reused while Origin, Size and Angle match the values at
            // the time it was built. A change to anything else, such as SizeNoShadow alone, does
            // not invalidate it.
            if (_BoundingPathGeom != null && _LastOrigin == Origin && _LastSize == Size && _LastAngle == Angle) {
                return _BoundingPathGeom;
            }
            // Only the unshadowed rectangle is used, so the shadow never counts toward the
            // bounding path.
            StreamGeometry strGeom = new StreamGeometry();
            using (StreamGeometryContext geomContext = strGeom.Open()) {
                geomContext.BeginFigure(new Point(0, 0), true, true);
                geomContext.LineTo(new Point(SizeNoShadow.Width, 0), false, false);
                geomContext.LineTo(new Point(SizeNoShadow.Width, SizeNoShadow.Height), false, false);
                geomContext.LineTo(new Point(0, SizeNoShadow.Height), false, false);
            }
            strGeom.Transform = GetVisualTransform();
            // Freezing makes the cached geometry immutable, so it can be returned repeatedly
            // without callers changing it.
            strGeom.Freeze();
            _BoundingPathGeom = strGeom;
            _LastOrigin = Origin;
            _LastSize = Size;
            _LastAngle = Angle;
            return _BoundingPathGeom;
        }
        public override object Clone() {
            MOText res = base.Clone() as MOText;
            // The colour objects are cleared so the clone builds its own from its strings when
            // first read, instead of sharing handlers that are wired to the source object.
            res._ForegroundColor = null;
            res.OnPropertyChanged("ForegroundColor");
            res._BackgroundColor = null;
            res.OnPropertyChanged("BackgroundColor");
            res._ShadowColor = null;
            res.OnPropertyChanged("ShadowColor");
            // Unfreeze and nullify DropShadowEffect, renew will cause design time XAML issues (d:DataContext="{d:DesignInstance local:BaseEffect}")
            res.ResetDropShadowEffect();
            return res;
        }
        /// <summary>
        /// Setting these through their properties raises the related change notifications and
        /// builds the colour objects.
        /// </summary>
        public override void SetDefault() {
            base.SetDefault();
            SubType = MovieObjectUISubType.Text;
            Text = FBProEditorUI.Properties.Resources.Sample;
            TextAlignment = TextAlignment.Center;
            Font = "Calibri";
            FontSize = 52;
            LineHeightF = 1.0;
            FontWeight = FontWeights.Regular;
            FontStyle = FontStyles.Normal;
            Foreground = "#FFFFFFFF";
            Background = "#FF000000";
            ShowBorder = false;
            Padding = new Thickness(10);
            CornerRadius = new CornerRadius(0);
            DropShadow = false;
            ShadowColorStored = "#FF000000";
            ShadowBlurRadius = 5;
            ShadowDepth = 5;
            ShadowDirection = 315;
        }
        /// <summary>
        /// Render the text visual into a BitmapSource and resize itself, with respect to padding and shadow.
        /// </summary>
        /// <param name="updateSize">Whether the visual size should be updated due to the changed keyframe properties. Set to false to only calculate subsequent visual width and height for the action of calculating subsequent keyframes.</param>
        public System.Windows.Media.Imaging.BitmapSource RenderToImage(bool updateSize) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            ContainerVisual cv = new ContainerVisual();
            Grid grid1 = new Grid {
                UseLayoutRounding = false,
                SnapsToDevicePixels = false,
                DataContext = this
            };
            Border border = new Border();
            grid1.Children.Add(border);
            cv.Children.Add(grid1);
            border.Style = Application.Current.Resources["FBMOText_Border"] as System.Windows.Style;
            if (ShowBorder) {
                border.Margin = ShadowMargin;
            }
            TextBlock textBlock = new TextBlock();
            border.Child = textBlock;
            textBlock.Style = Application.Current.Resources["FBMOText_TextBlock"] as System.Windows.Style;
            if (!ShowBorder) {
                // Workaround for rendering shadow.
                border.Background = new SolidColorBrush(Color.FromArgb(1, ForegroundColor.Color.R, ForegroundColor.Color.G, ForegroundColor.Color.B));
            }
            // When only working out a later keyframe, the current width is fixed so that the text
            // wraps as it is shown. Otherwise the grid measures itself freely, and the result is
            // fitted back into Size.
            if (!updateSize) {
                grid1.Width = Size.Width;
            }
            PrideVex.BBUtils.UpdateWPFContolActualSize(grid1);
            if (updateSize) {
                Size newSize = Size;
                // This keeps the measured aspect ratio inside the current Size box. With a Size of
                // 400x100 and a measured 300x150 (ratio 2 against 4), the width becomes 100 * 2 =
                // 200, so the new Size is 200x100.
                double ratio = grid1.ActualWidth / grid1.ActualHeight;
                if (ratio > Size.Width / Size.Height) {
                    newSize.Height = newSize.Width / ratio;
                } else {
                    newSize.Width = newSize.Height * ratio;
                }
                Size = newSize;
                // Scale resizes the font, padding, radius and shadow to the new width. The
                // controls are then measured again from the inside out, so the next ActualWidth
                // and ActualHeight reflect the scaled values.
                Scale(null, Size.Width / grid1.ActualWidth);
                PrideVex.BBUtils.UpdateWPFContolActualSize(textBlock);
                PrideVex.BBUtils.UpdateWPFContolActualSize(border);
                PrideVex.BBUtils.UpdateWPFContolActualSize(grid1);
                // Handle double -> int weirdness after Scale(), see https://stackoverflow.com/q/43256793
                var newSizeAfterActual = new Size(Math.Ceiling(grid1.ActualWidth), Math.Ceiling(grid1.ActualHeight));
                // The scaled layout can land on fractional sizes, so Size is taken from the
                // rounded-up actual size. SizeNoShadow is then worked out from it by removing the
                // shadow margin.
                Size = newSizeAfterActual;
                SizeNoShadow = new Size(Size.Width - ShadowMargin.Left - ShadowMargin.Right, Size.Height - ShadowMargin.Top - ShadowMargin.Bottom);
            }
            // scale 2 = DPI 192, hard coded for speed and DPI invariance
            double renderScale = 2;
            // The bitmap is capped at 4096 pixels on its longer side, so a large visual renders
            // below the default scale of 2. For example, an ActualWidth of 3000 gives
            // min(4096/3000, 2) = 1.365.
            renderScale = Math.Min(Math.Min(4096 / grid1.ActualWidth, 4096 / grid1.ActualHeight), renderScale);
            cv.Transform = new ScaleTransform(renderScale, renderScale);
            double renderWidth = grid1.ActualWidth * renderScale;
            double renderHeight = grid1.ActualHeight * renderScale;
            // Each dimension is rounded up and kept at least 1, because RenderTargetBitmap cannot
            // be created with a zero width or height, for example when the visual is empty.
            int renderBitmapWidth = (int)Math.Max(Math.Ceiling(renderWidth), 1);
            int renderBitmapHeight = (int)Math.Max(Math.Ceiling(renderHeight), 1);
            RenderTargetBitmap renderedBitmap = new RenderTargetBitmap(renderBitmapWidth, renderBitmapHeight, 96, 96, PixelFormats.Pbgra32);
            renderedBitmap.Render(cv);
            // The text color is 0% alpha, so it becomes the blur color and part of visual.
            // Copy the pixels to 32-bit bitmap image and return it.
            // Changed to a new FormatConvertedBitmap because the returned RenderTargetBitmap.StrideOrMinPitch is larger than Width * BytesPerPixel.
            var convertedBitmapImage = new FormatConvertedBitmap(renderedBitmap, PixelFormats.Bgra32, null, 0);
            // Should be immutable after this assignment with Freeze()
            convertedBitmapImage.Freeze();
            // Set the default crop range to encompass the entire image.
            var rect = new Rect(0, 0, renderWidth, renderHeight);
            MaxCropRect = rect;
            CropRect = rect;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
            return convertedBitmapImage;
        }
        /// <summary>
        /// Update visuals.
        /// </summary>
        public override void UpdateProperties() {
            base.UpdateProperties();
        }
        /// <summary>
        /// Move the text visual by x and y coordinate.
        /// </summary>
        /// <param name="timePos">The time where the timeline is at, in seconds. If null, current timeline renderer time is used.</param>
        public override void Offset(double? timePos, double x, double y) {
            base.Offset(timePos, x, y);
            OriginNoShadow = new Point(OriginNoShadow.X + x, OriginNoShadow.Y + y);
        }
        /// <summary>
        /// Scale the text visual (to be used when changing video resolution).
        /// </summary>
        /// <param name="timePos">The time where the timeline is at, in seconds. If null, current timeline renderer time is used.</param>
        public override void Scale(double? timePos, double scale) {
            base.Scale(timePos, scale);
            OriginNoShadow = new Point(OriginNoShadow.X * scale, OriginNoShadow.Y * scale);
            SizeNoShadow = new Size(SizeNoShadow.Width * scale, SizeNoShadow.Height * scale);
            // The font size is rounded down and never goes below 1. With a size of 52 and a scale
            // of 0.5, the result is 26.
            FontSize = Math.Max(1, Math.Floor(FontSize * scale));
            Padding = new Thickness(Padding.Left * scale, Padding.Top * scale, Padding.Right * scale, Padding.Bottom * scale);
            CornerRadius = new CornerRadius(CornerRadius.TopLeft * scale, CornerRadius.TopRight * scale, CornerRadius.BottomRight * scale, CornerRadius.BottomLeft * scale);
            // Shadow depth and blur scale along with the visual. Each setter resets the cached
            // shadow effect and margin.
            ShadowDepth *= scale;
            ShadowBlurRadius *= scale;
        }
        /// <summary>
        /// Center the text (text area) visual and fill the video area (maintain the aspect ratio).
        /// </summary>
        /// <param name="timePos">The time where the timeline is at, in seconds. If null, current timeline renderer time is used.</param>
        public override void CenterAndFill(double? timePos) {
            // Using the larger ratio makes the box cover the whole frame. For example, 200x100 in
            // a 1920x1080 video scales by max(9.6, 10.8) = 10.8, so it overflows horizontally.
            double scale = Math.Max((double)EditorCore.VideoWidth / SizeNoShadow.Width,
                (double)EditorCore.VideoHeight / SizeNoShadow.Height);
            Scale(timePos, scale);
            OriginNoShadow = new Point((EditorCore.VideoWidth - SizeNoShadow.Width) / 2,
                (EditorCore.VideoHeight - SizeNoShadow.Height) / 2);
            // Origin is derived from OriginNoShadow before Angle is reset, so it is computed with
            // the old angle.
            Origin = GetOrigin();
            Angle = 0;
        }
        /// <summary>
        /// Center the text (text area) visual and fit the visual inside the video area (maintain the aspect ratio).
        /// </summary>
        /// <param name="timePos">The time where the timeline is at, in seconds. If null, current timeline renderer time is used.</param>
        public override void CenterAndFit(double? timePos) {
            // Using the smaller ratio keeps the box inside the frame. The same 200x100 scales by
            // 9.6, giving 1920x960.
            double scale = Math.Min((double)EditorCore.VideoWidth / SizeNoShadow.Width,
                (double)EditorCore.VideoHeight / SizeNoShadow.Height);
            Scale(timePos, scale);
            OriginNoShadow = new Point((EditorCore.VideoWidth - SizeNoShadow.Width) / 2,
                (EditorCore.VideoHeight - SizeNoShadow.Height) / 2);
            Origin = GetOrigin();
            Angle = 0;
        }
        /// <summary>
        /// Set center of text area with shadow taken account by default or a given center point to (0,0).
        /// </summary>
        /// <param name="timePos">The time where the timeline is at, in seconds. If null, current timeline renderer time is used.</param>
        public override void Center(double? timePos, Point? centerPoint = null) {
            if (centerPoint == null) {
                // VideoWidth and VideoHeight are divided before the conversion to Point. If they
                // are integer types, an odd size rounds the centre down.
                centerPoint = new Point(EditorCore.VideoWidth / 2, EditorCore.VideoHeight / 2);
            }
            OriginNoShadow = new Point(centerPoint.Value.X - SizeNoShadow.Width / 2,
                centerPoint.Value.Y - SizeNoShadow.Height / 2);
            Origin = GetOrigin();
            Angle = 0;
        }
    }
}
