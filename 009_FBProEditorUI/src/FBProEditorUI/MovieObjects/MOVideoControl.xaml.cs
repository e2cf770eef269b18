/*
 * Shows a video movie object on the editor canvas and, in edit mode, an overlay of resize, rotate
 * and move handles. The constructor hands the named handle elements to the shared visual handler.
 * The overrides extend the base property sync: SetProperties refreshes cursors, and HasChanged and
 * GetProperties add the video's corner radius and speed to the base comparison and copy. Layout
 * changes raise a Changed action for the layout keyframe at the current position, or for the movie
 * object when there is none. The edit overlay is visible only in edit mode, and its margin follows
 * the parent scale.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FBProEditorUI.MovieObjects
{
    using PrideVex;
    using BBLogLibraryCore;
    using FBEditorCore;
    using FBEditorWrappersAndHelpers;
    using System.ComponentModel;
    using System.Reflection;

    public partial class MOVideoControl : MOVisualBaseControl
    {
        /// <summary>
        /// Props cast to MOVideo, or null when it holds another type.
        /// </summary>
        public MOVideo PropsVideo => Props as MOVideo;

        public MOVideoControl(MovieObject obj) 
            : base(obj)
        {
            InitializeComponent();
            // Sets the overlay's first visibility from IsEditMode, so it must follow
            // InitializeComponent, which creates gridEdit.
            UpdateControl();         
            visualControlHandler.UseCropRect = true;

            // Gives each handle element the anchor role the handler drags it as; the control
            // itself is the move anchor, so dragging anywhere on it moves the object.
            visualControlHandler.Anchors = 
                new BBVisualControlAnchors
                {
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

        protected override void IsEditModeChanged()
        {
            base.IsEditModeChanged();
            UpdateControl();
        }

        public override void StartEdit(bool StartDrag)
        {
            base.StartEdit(StartDrag);

            if (StartDrag)
            {
              // Runs the left-button-down handling at Render priority with null event args, so a
              // drag starts as if the user had pressed on the control.
              Dispatcher.Invoke(() => 
              { 
                OnMouseLeftButtonDown(this, null); 
              },System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        private void UpdateControl()
        {
            gridEdit.Visibility = IsEditMode ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void UpdateResizeCursors()
        {
            base.UpdateResizeCursors();

            // Angles in degrees: left and right edges use 0, top and bottom use 90, and the
            // corners use the diagonals 45, 135, 225 and 315.
            ctrlLeft.Cursor = GetResizeCursor(0);
            ctrlTop.Cursor = GetResizeCursor(90);
            ctrlRight.Cursor = GetResizeCursor(0);
            ctrlBottom.Cursor = GetResizeCursor(90);
            ctrlLeftTop.Cursor = GetResizeCursor(135);
            ctrlRightTop.Cursor = GetResizeCursor(45);
            ctrlRightBottom.Cursor = GetResizeCursor(315);
            ctrlLeftBottom.Cursor = GetResizeCursor(225);
        }

        public override void SetProperties(MOBase props)
        {
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");
            base.SetProperties(props);
            // Cursors are refreshed only after the base has applied the new properties.
            UpdateResizeCursors();
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override bool HasChanged(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool bRet = base.HasChanged(props, out visualChanged);

            var compareProps = props as MOVideo;
            // A change in corner radius or speed counts as a visual change even when the base
            // found none.
            visualChanged = visualChanged
                || compareProps.CornerRadiusNum != PropsVideo.CornerRadiusNum
                || compareProps.Speed != PropsVideo.Speed            
                || false;

            // Any visual change also makes the overall result true.
            bRet |= visualChanged;
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {bRet}, visualChanged {visualChanged}");

            return bRet;
        }

        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool bRet = base.GetProperties(props, out visualChanged);

            var compareProps = props as MOVideo;
            // Copies corner radius and speed after the base copy; the returned flags come from the
            // base alone.
            compareProps.CornerRadiusNum = PropsVideo.CornerRadiusNum;
            compareProps.Speed = PropsVideo.Speed;

            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {bRet}, visualChanged {visualChanged}");

            return bRet;
        }

        protected override void Props_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.Props_PropertyChanged(sender, e);

            // While property changes are held, a corner radius change raises no Changed action.
            if (holdPropertyChanged)
            {
                return;
            }

            if (e.PropertyName == "CornerRadiusNum")
            {
                RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
            }
        }

        protected override void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(sender, e);
        }

        protected override void OnAfterUpdateVisual(object anchor, bool oneDimension)
        {
            base.OnAfterUpdateVisual(anchor, oneDimension);
            // Finds the layout keyframe sibling at the current timeline position, which is
            // reported instead of the movie object when found.
            var keyFrame = MovieObject.GetSibling(TFBMovieObjectType.LayoutKeyframe,
            MovieObjectUISubType.LayoutKeyframe, CurrentPosition) as MovieObjectLayoutKeyframe;

            RaiseActionEvent(MOBaseControlActionKind.Changed, keyFrame ?? MovieObject);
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
            // Insets the overlay on each side by half the size lost to scaling: width 200 at scale
            // 0.8 gives 200 * 0.2 / 2 = 20; a scale above 1 gives a negative margin.
            double borderWidth = ActualWidth * (1 - ParentScaleX) / 2;
            double borderHeight = ActualHeight * (1 - ParentScaleY) / 2;
            gridEdit.Margin = new Thickness(borderWidth, borderHeight, borderWidth, borderHeight);
        }

        public override void CurrentPositionChanged(double position)
        {
            base.CurrentPositionChanged(position);
        }
    }
}
