/*
 * A timeline row control that stands for one segment of a movie object. After the template is
 * applied, it finds optional play, pause, clone and remove buttons by name and turns their clicks
 * into a bubbling Action routed event with a kind. Position and Duration are looked up on
 * MovieObject through SegmentId. UpdateState switches play and pause visibility, and it affects
 * nothing until OnApplyTemplate has found those buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace FBEditorControls.MovieObjects
{
    public class MOBaseTimelineActionEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Tells a handler which button caused the Action event.
        /// </summary>
        public MOBaseTimelineActionKind Kind { get; private set; }
        public bool Result { get; private set; }

        public MOBaseTimelineActionEventArgs(RoutedEvent id, MOBaseTimelineActionKind kind) : base(id)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// Timeline element for MOTimelineControl
    /// </summary>
    public class MOBaseTimeline : UserControl
    {
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so it defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
                DependencyProperty.Register("IsSelected", typeof(bool), typeof(MOBaseTimeline), null
        );

        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so it defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsEditableProperty =
                DependencyProperty.Register("IsEditable", typeof(bool), typeof(MOBaseTimeline), null
        );

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public static readonly DependencyProperty HeaderProperty =
                DependencyProperty.Register("Header", typeof(string), typeof(MOBaseTimeline)
        );

        #region action event

        public delegate void MOBaseTimelineActionEventHandler(object sender, MOBaseTimelineActionEventArgs e);

        /// <summary>
        /// Bubbles, so a parent timeline can handle the actions of all its rows in one place.
        /// </summary>
        public static readonly RoutedEvent MOBaseTimelineActionEvent =
               EventManager.RegisterRoutedEvent("Action",
               RoutingStrategy.Bubble, typeof(MOBaseTimelineActionEventHandler), typeof(MOBaseTimeline));

        public event MOBaseTimelineActionEventHandler Action
        {
            add { AddHandler(MOBaseTimelineActionEvent, value); }
            remove { RemoveHandler(MOBaseTimelineActionEvent, value); }
        }

        private void RaiseActionEvent(MOBaseTimelineActionKind kind)
        {
            var evt = new MOBaseTimelineActionEventArgs(MOBaseTimelineActionEvent, kind);
            RaiseEvent(evt);
        }

        #endregion

        /// <summary>
        /// Set in OnApplyTemplate and left null when the template has no element with that name.
        /// </summary>
        Button btnVideoPlay, btnVideoPause;
        Button btnClone, btnRemove;

        #region MO

        public double Position
        {
            get
            {
                // Returns 0 when no movie object is assigned. Otherwise the segment id is turned
                // into an index first, and that index is passed in.
                return (MovieObject == null ? 0D :
                    MovieObject.GetSegmentPosition(MovieObject.GetSegmentIndexById(SegmentId)));
            }
        }

        public double Duration
        {
            get
            {
                return (MovieObject == null ? 0D :
                    MovieObject.GetSegmentDuration(MovieObject.GetSegmentIndexById(SegmentId)));
            }
        }

        public MovieObject MovieObject { get; set; }
        public int SegmentId { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Each button is optional. A missing or non-Button element is skipped, so templates can
        /// offer any subset of actions.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnVideoPlay = Template.FindName("btnVideoPlay", this) as Button;
            if (btnVideoPlay != null)
            {
                btnVideoPlay.Click += (s, e) =>
                {
                    RaiseActionEvent(MOBaseTimelineActionKind.Play);
                };
            }

            btnVideoPause = Template.FindName("btnVideoPause", this) as Button;
            if (btnVideoPause != null)
            {
                btnVideoPause.Click += (s, e) =>
                {
                    // The pause button reports the Stop kind.
                    RaiseActionEvent(MOBaseTimelineActionKind.Stop);
                };
            }

            btnClone = Template.FindName("btnClone", this) as Button;
            if (btnClone != null)
            {
                btnClone.ToolTip = FBEditorControls.Properties.Resources.Clone;
                btnClone.Click += (s, e) =>
                {
                    RaiseActionEvent(MOBaseTimelineActionKind.Clone);
                };
            }

            btnRemove = Template.FindName("btnRemove", this) as Button;
            if (btnRemove != null)
            {
                btnRemove.ToolTip = FBEditorControls.Properties.Resources.Remove;
                btnRemove.Click += (s, e) =>
                {
                    RaiseActionEvent(MOBaseTimelineActionKind.Remove);
                };
            }
        }

        /// <summary>
        /// Exactly one of play and pause is visible: pause while playing, play otherwise.
        /// </summary>
        public void UpdateState(bool isPlaying)
        {
            if (btnVideoPlay != null)
            {
                btnVideoPlay.Visibility = isPlaying ? Visibility.Collapsed : Visibility.Visible;
            }
            if (btnVideoPause != null)
            {
                btnVideoPause.Visibility = isPlaying ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        #endregion
    }
}
