using PrideVex;
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using NorvoFenNew;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FBProEditorUI.MovieObjects
{
    /// <summary>
    /// Interaction logic for MOBlurControl.xaml
    /// </summary>
    public partial class MOBlurControl : MOVisualBaseControl
    {
        /// <summary>
        /// Gets the blur properties of this movie object.
        /// </summary>
        public MOBlur PropsBlur
        {
            // Null when Props is not an MOBlur.
            get { return Props as MOBlur; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MOBlurControl"/> class.
        /// </summary>
        /// <param name="obj">The parent object.</param>
        public MOBlurControl(MovieObject obj)
            : base(obj)
        {
            InitializeComponent();
            UpdateControl();

            // There is no Rotate anchor, so a blur region can only be moved and resized. Its size
            // changes touch no other property.
            visualControlHandler.Anchors = new BBVisualControlAnchors()
            {
                LeftTop = ctrlLeftTop,
                RightTop = ctrlRightTop,
                RightBottom = ctrlRightBottom,
                LeftBottom = ctrlLeftBottom,
                Left = ctrlLeft,
                Top = ctrlTop,
                Right = ctrlRight,
                Bottom = ctrlBottom,
                Move = this
            };
        }

        /// <summary>
        /// Called when [is edit mode changed].
        /// </summary>
        protected override void IsEditModeChanged()
        {
            base.IsEditModeChanged();
            UpdateControl();
        }

        /// <summary>
        /// Starts the edit.
        /// </summary>
        public override void StartEdit(bool StartDrag)
        {
            base.StartEdit(StartDrag);

            // The synthetic mouse down at Render priority starts a move right away. Its event args
            // are null.
            if (StartDrag)
            {
                //*****
                // Send mouse down to start move (begin move)
                this.Dispatcher.Invoke(() =>
                {
                    OnMouseLeftButtonDown(this, null);
                },
                System.Windows.Threading.DispatcherPriority.Render
                );
                //*****
            }
        }
        /// <summary>
        /// Updates the control.
        /// </summary>
        private void UpdateControl()
        {
            // Only the frame and the handles are shown or hidden by this.
            gridEdit.Visibility = (IsEditMode ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Updates the resize cursors.
        /// </summary>
        protected override void UpdateResizeCursors()
        {
            base.UpdateResizeCursors();

            // Opposite edges share an angle, and the corners step by 90 degrees starting at 45.
            ctrlLeft.Cursor = GetResizeCursor(0);
            ctrlTop.Cursor = GetResizeCursor(90);
            ctrlRight.Cursor = GetResizeCursor(0);
            ctrlBottom.Cursor = GetResizeCursor(90);
            ctrlLeftTop.Cursor = GetResizeCursor(135);
            ctrlRightTop.Cursor = GetResizeCursor(45);
            ctrlRightBottom.Cursor = GetResizeCursor(315);
            ctrlLeftBottom.Cursor = GetResizeCursor(225);
        }

        /// <summary>
        /// Sets the properties.
        /// </summary>
        /// <param name="props">The properties.</param>
        public override void SetProperties(MOBase props)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            base.SetProperties(props);
            UpdateResizeCursors();
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Determines whether this instance has changed compared to the specified object.
        /// </summary>
        /// <param name="props">The properties.</param>
        /// <param name="visualChanged">if set to <c>true</c> the visual aspects changed.</param>
        /// <returns>
        ///   <c>true</c> if the specified object has changed; otherwise, <c>false</c>.
        /// </returns>
        public override bool HasChanged(MOBase props, out bool visualChanged)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            BBLog.Info(method, "Enter");
            bool changed = base.HasChanged(props, out visualChanged);
            // props must be an MOBlur, because it is dereferenced without a check.
            MOBlur blur = props as MOBlur;

            // A Strength or PixelateSize difference counts as visual, and any visual change also
            // marks the object as changed.
            visualChanged |=
                (blur.Strength != PropsBlur.Strength) ||
                (blur.PixelateSize != PropsBlur.PixelateSize);
            changed |= visualChanged;
            BBLog.Info(method, $"Exit with {changed}, visualChanged {visualChanged}");
            return changed;
        }

        /// <summary>
        /// Gets the properties of this UI element.
        /// </summary>
        /// <param name="props">The properties.</param>
        /// <param name="visualChanged">if set to <c>true</c> the visual aspects changed.</param>
        /// <returns>
        ///   <c>true</c> if the specified object has changed; otherwise, <c>false</c>.
        /// </returns>
        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            BBLog.Info(method, "Enter");
            bool changed = base.GetProperties(props, out visualChanged);
            MOBlur blur = props as MOBlur;

            // The target's own IsSmartBlur gates these writes. If it is true, the target keeps its
            // old Strength and PixelateSize.
            blur.Strength = PropsBlur.Strength;
            blur.PixelateSize = PropsBlur.PixelateSize;
            BBLog.Info(method, $"Exit with {changed}, visualChanged {visualChanged}");
            return changed;
        }

        /// <summary>
        /// Handles property changes of the movie object properties.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The event args.</param>
        protected override void Props_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.Props_PropertyChanged(sender, e);
            // The base handler has already run. Only the control's own Changed event is
            // suppressed.
            if (holdPropertyChanged)
            {
                return;
            }
            if (e.PropertyName == "Strength" || e.PropertyName == "PixelateSize")
            {
                RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
            }
        }

        /// <summary>
        /// Called after the definition of this visual object is updated.
        /// </summary>
        /// <param name="anchor">The anchor point used to change the visual.</param>
        /// <param name="oneDimension">if set to <c>true</c> the visual is scaled one dimensional (difference speed in both x and y coordinates).</param>
        protected override void OnAfterUpdateVisual(object anchor, bool oneDimension)
        {
            base.OnAfterUpdateVisual(anchor, oneDimension);
            // Raised after every move or resize, so the editor sees geometry changes that raise no
            // property notification here.
            RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateEditBox();
        }

        /// <summary>
        /// This event is raised when the parent scaling has changed (see <see cref="ParentScaleX" /> / <see cref="ParentScaleY" />).
        /// </summary>
        protected override void OnParentScaleChanged()
        {
            base.OnParentScaleChanged();
            UpdateEditBox();
        }

        /// <summary>
        /// Update the edit box dimensions based on size and parent scale changes.
        /// </summary>
        private void UpdateEditBox()
        {
            // The margin leaves a box of ActualWidth * ParentScaleX. For example, a width of 300
            // at scale 0.8 gives a margin of 30 on each side.
            double borderX = (ActualWidth * (1d - ParentScaleX) / 2d);
            double borderY = (ActualHeight * (1d - ParentScaleY) / 2d);
            gridEdit.Margin = new Thickness(borderX, borderY, borderX, borderY);
        }
    }
}
