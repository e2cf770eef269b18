/*
 * Provides the WPF editing control for an image movie object, built on the shared visual base
 * control. The constructor loads the XAML, sets the edit grid's visibility, and wires nine handle
 * elements plus the control itself into the visual handler, with crop-rect handling switched on.
 * Property sync with the model extends the base logic with CornerRadiusNum. Corner-radius edits
 * and anchor-driven visual updates raise a Changed action event. The edit box margin is
 * recalculated whenever the control's size or the parent scale changes.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBTypesCore;

namespace FBProEditorUI.MovieObjects {
    /// <summary>Interaction logic for MOImageControl.xaml</summary>
    public partial class MOImageControl : MOVisualBaseControl
    {
        #region Fields

        #endregion

        #region Property

        /// <summary>
        /// Yields null when Props is not an MOImage, because it uses an "as" cast.
        /// </summary>
        public MOImage PropsImage
        {
            get { return Props as MOImage; }
        }

        #endregion

        #region Constructors

        public MOImageControl (MovieObject obj): base (obj) {
            InitializeComponent ();

            // Runs before the anchors are assigned, so the edit grid starts in the state that
            // matches the initial IsEditMode.
            UpdateControl ();

            // image has a special handler

            visualControlHandler.UseCropRect = true;
            // Gives each XAML handle its resize or rotate role, and Move = this lets dragging the
            // control body move the object.
            visualControlHandler.Anchors = new BBVisualControlAnchors() {
                LeftTop = ctrlLeftTop,
                RightTop = ctrlRightTop,
                RightBottom = ctrlRightBottom,
                LeftBottom = ctrlLeftBottom,
                Left = ctrlLeft,
                Top = ctrlTop,
                Right = ctrlRight,
                Bottom = ctrlBottom,
                Rotate = ctrlRotate,
                Move = this
            };

        }

        #endregion

        #region Public and internal methods

        protected override void IsEditModeChanged()
        {
            base.IsEditModeChanged();
            UpdateControl();
        }

        public override void StartEdit(bool StartDrag)
        {
            base.StartEdit(StartDrag);
            if (StartDrag) {
                // Invokes the handler synchronously at Render priority, as if the left button had
                // gone down on the control, so a drag starts without a real click.
                this.Dispatcher.Invoke(() => {
                    OnMouseLeftButtonDown(this, null);
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        #endregion

        #region Private methods

        private void UpdateControl()
        {
            gridEdit.Visibility = IsEditMode ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void UpdateResizeCursors()
        {
            base.UpdateResizeCursors();
            // Opposite edges share an angle (0 or 90), and opposite corners differ by 180 degrees
            // (135 with 315, 45 with 225).
            ctrlLeft.Cursor = GetResizeCursor(0);
            ctrlTop.Cursor = GetResizeCursor(90);
            ctrlRight.Cursor = GetResizeCursor(0);
            ctrlBottom.Cursor = GetResizeCursor(90);
            ctrlLeftTop.Cursor = GetResizeCursor(45 + 90);
            ctrlRightTop.Cursor = GetResizeCursor(45);
            ctrlRightBottom.Cursor = GetResizeCursor(315);
            ctrlLeftBottom.Cursor = GetResizeCursor(225);
        }

        public override void SetProperties(MOBase props)
        {
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");
            base.SetProperties(props);
            // Refreshes the cursors after the base has applied the new properties, so they reflect
            // the updated object.
            UpdateResizeCursors();
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override bool HasChanged(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool result = base.HasChanged(props, out visualChanged);
            var p = props as MOImage;

            // A differing corner radius counts as a visual change on top of whatever the base
            // reported.
            visualChanged |= (p.CornerRadiusNum != PropsImage.CornerRadiusNum);

            // Any visual change also makes the overall result true.
            result |= visualChanged;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", result, visualChanged);
            return result;
        }

        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool result = base.GetProperties(props, out visualChanged);
            (props as MOImage).CornerRadiusNum = PropsImage.CornerRadiusNum;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", result, visualChanged);
            return result;

        }

        protected override void Props_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.Props_PropertyChanged(sender, e);
            // The base handler still runs, but the Changed event is skipped while
            // holdPropertyChanged is set.
            if (holdPropertyChanged)
                return;

            if (e.PropertyName == "CornerRadiusNum") {
                RaiseActionEvent(MOBaseControlActionKind.Changed, this.MovieObject);
            }
        }

        protected override void OnAfterUpdateVisual(object anchor, bool oneDimension)
        {
            base.OnAfterUpdateVisual(anchor, oneDimension);
            // Every visual update that follows an anchor interaction reports the object as
            // changed.
            RaiseActionEvent(MOBaseControlActionKind.Changed, this.MovieObject);
        } 

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateEditBox();
        }

        protected override void OnParentScaleChanged()
        {
            base.OnParentScaleChanged();
            UpdateEditBox();
        }
        private void UpdateEditBox()
        {
            // With ActualWidth 200 and ParentScaleX 0.5, left = 200 * 0.5 / 2 = 50, which shrinks
            // the grid to a centered 100. At scale 2, left = -100, and the negative margin widens
            // it to 400.
            double left = ActualWidth * (1 - ParentScaleX) / 2.0;
            double top = ActualHeight * (1 - ParentScaleY) / 2.0;
            gridEdit.Margin = new Thickness(left, top, left, top);
        }

        #endregion

        public override void CurrentPositionChanged(double position)
        {
            // Only forwards to the base; the image adds no position-specific behaviour.
            base.CurrentPositionChanged(position);
        }
    }
}
