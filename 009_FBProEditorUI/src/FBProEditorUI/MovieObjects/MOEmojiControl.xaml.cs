using PrideVex;
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using NorvoFenNew;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FBProEditorUI.MovieObjects
{
    /// <summary>
    /// Interaction logic for MOEmojiControl.xaml
    /// </summary>
    public partial class MOEmojiControl : MOVisualBaseControl
    {
        /// <summary>
        /// Gets the emoji properties of this movie object.
        /// </summary>
        public MOEmoji PropsEmoji
        {
            // Null when Props is not an MOEmoji.
            get { return Props as MOEmoji; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MOEmojiControl"/> class.
        /// </summary>
        /// <param name="obj">The parent object.</param>
        public MOEmojiControl(MovieObject obj)
            : base(obj)
        {
            InitializeComponent();
            // Sets the edit grid's visibility before the handles are registered, so a control
            // created outside edit mode starts with its handles hidden.
            UpdateControl();

            // Every handle except Rotate resizes, and OnBeforeUpdateVisual scales the font for
            // each of them. Dragging the control itself moves it.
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
                Rotate = ctrlRotate,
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

            // The synthetic mouse down is sent at Render priority so that a newly created object
            // goes straight into a move drag. Its event args are null, so no override on this path
            // may read them.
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
            // Only the dashed frame and the handles are toggled. The emoji content itself is not
            // inside gridEdit.
            gridEdit.Visibility = (IsEditMode ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Updates the resize cursors.
        /// </summary>
        protected override void UpdateResizeCursors()
        {
            base.UpdateResizeCursors();

            // Opposite edges share an angle (0 horizontal, 90 vertical). The corners step by 90
            // degrees starting at 45.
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
            // Cursors are refreshed after the base has applied the new properties, which may
            // change the object's angle.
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
            // props must be an MOEmoji, because it is dereferenced without a check.
            MOEmoji emoji = props as MOEmoji;

            // A Text or FontSize difference counts as visual, and any visual change also marks the
            // object as changed.
            visualChanged |=
                (emoji.Text != PropsEmoji.Text) ||
                (emoji.FontSize != PropsEmoji.FontSize);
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
            // props must be an MOEmoji. Text and FontSize are copied into it after the base
            // properties.
            MOEmoji emoji = props as MOEmoji;

            emoji.Text = PropsEmoji.Text;
            emoji.FontSize = PropsEmoji.FontSize;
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
            // The base handler always runs, even while notifications are held.
            base.Props_PropertyChanged(sender, e);
            // Set during a resize-driven font update, so the drag reports a single Changed from
            // OnAfterUpdateVisual instead of one per step.
            if (holdPropertyChanged)
            {
                return;
            }
            if (e.PropertyName == "Text" || e.PropertyName == "FontSize")
            {
                RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
            }
        }

        /// <summary>
        /// Start on mouse button down action.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">The event args.</param>
        protected override void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(sender, e);
            // The font size and width are only snapshotted while the handler is locked. Resize
            // scaling in OnBeforeUpdateVisual is relative to these values.
            if (visualControlHandler.IsLocked)
            {
                lockedFontSize = PropsEmoji.FontSize;
                lockedWidth = PropsVis.Size.Width;
            }
        }

        /// <summary>
        /// The locked font size .
        /// </summary>
        double lockedFontSize;
        /// <summary>
        /// The locked width
        /// </summary>
        double lockedWidth;

        /// <summary>
        /// Called before the definition of this visual object is updated.
        /// </summary>
        /// <param name="anchor">The anchor point used to change the visual.</param>
        /// <param name="pnts">The start points.</param>
        /// <param name="angle">The start angle.</param>
        /// <param name="oneDimension">if set to <c>true</c> the visual is scaled one dimensional (difference speed in both x and y coordinates).</param>
        protected override void OnBeforeUpdateVisual(object anchor, Point[] pnts, double angle, bool oneDimension)
        {
            base.OnBeforeUpdateVisual(anchor, pnts, angle, oneDimension);
            // Rotation leaves the font size alone, and every other anchor rescales it.
            if (anchor != visualControlHandler.Anchors.Rotate)
            {
                //***** Change font size based on change to width (since we're always resizing both dimensions when this happens)
                holdPropertyChanged = true;
                // The font grows with the width ratio, is floored, and never drops below 1. For
                // example, locked 48 at width 120 becomes Floor(48 * 90 / 120) = 36 at width 90.
                PropsEmoji.FontSize = Math.Max(1, Math.Floor(lockedFontSize * Width / lockedWidth));
                holdPropertyChanged = false;
                //*****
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
            // Raised after every visual update, including moves and rotations.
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
            // The edit grid shrinks so it matches the scaled size. With width 200 and scale 0.5 it
            // gets a margin of 50 on each side, leaving a 100-wide box. A scale above 1 gives
            // negative margins, so the box extends outward.
            double borderX = (ActualWidth * (1d - ParentScaleX) / 2d);
            double borderY = (ActualHeight * (1d - ParentScaleY) / 2d);
            gridEdit.Margin = new Thickness(borderX, borderY, borderX, borderY);
        }
    }
}
