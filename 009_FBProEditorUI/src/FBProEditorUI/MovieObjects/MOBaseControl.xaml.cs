using BBLogLibraryCore;
using FBProEditorUI.MovieObjects;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FBProEditorUI.MovieObjects
{
    public class MOBaseControl : UserControl
    {
        #region Variable Declarations
        /// <summary>
        /// Reference to the main Application
        /// </summary>
        protected App app
        {
            get
            {
                // Both accessors read the running application each time they are called. They
                // return null outside the App and MainWindow types, for example in a designer.
                return Application.Current as App;
            }
        }

        /// <summary>
        /// Reference to the Main Window
        /// </summary>
        protected MainWindow mainWindow
        {
            get
            {
                return Application.Current.MainWindow as MainWindow;
            }
        }

        /// <summary>
        /// The MovieObject Properties currently worked upon
        /// </summary>
        public MOBase Props
        {
            get { return (MOBase)GetValue(PropsProperty); }
            set { SetValue(PropsProperty, value); }
        }
        public static readonly DependencyProperty PropsProperty = DependencyProperty.Register("Props", typeof(MOBase), typeof(MOBaseControl));


        public bool IsEditMode
        {
            get { return (bool)GetValue(IsEditModeProperty); }
            set { SetValue(IsEditModeProperty, value); }
        }
        public static readonly DependencyProperty IsEditModeProperty = DependencyProperty.Register(
          "IsEditMode", typeof(bool), typeof(MOBaseControl), new PropertyMetadata(true, IsEditModeChanged));
        private static void IsEditModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered on MOBaseControl, so sender is always an MOBaseControl
            // here and the cast cannot give null.
            var help = sender as MOBaseControl;

            help.IsEditModeChanged();
        }

        public bool IsMultiselectMode
        {
            get { return (bool)GetValue(IsMultiselectModeProperty); }
            set { SetValue(IsMultiselectModeProperty, value); }
        }
        public static readonly DependencyProperty IsMultiselectModeProperty = DependencyProperty.Register(
          "IsMultiselectMode", typeof(bool), typeof(MOBaseControl));
        #endregion

        #region Events
        public delegate void MOBaseControlActionEventHandler(object sender, MOBaseControlActionEventArgs e);
        /// <summary>
        /// Fired if the USer made changes in this Control
        /// </summary>
        public static readonly RoutedEvent MOBaseControlActionEvent = EventManager.RegisterRoutedEvent("Action", RoutingStrategy.Bubble, typeof(MOBaseControlActionEventHandler), typeof(MOBaseControl));
        public event MOBaseControlActionEventHandler Action
        {
            add { AddHandler(MOBaseControlActionEvent, value); }
            remove { RemoveHandler(MOBaseControlActionEvent, value); }
        }

        /// <summary>
        /// Call this event if you need to tell the Subscribers to the event that your control has made changes to the
        /// Project that need to be displayed
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="movieObject"></param>
        /// <param name="mandatoryUpdate"></param>
        /// <param name="updateTimelineProps"></param>
        public void RaiseActionEvent(MOBaseControlActionKind kind, 
                                     MovieObject movieObject, 
                                     bool mandatoryUpdate = false, 
                                     bool updateTimelineProps = false,
                                     bool redrawObjectOnTimeline = false,
                                     Point? moveShift = null)
        {
            // A missing moveShift is sent as (0,0), so handlers always get a Point and never a
            // null.
            var eventArgs = new MOBaseControlActionEventArgs(MOBaseControlActionEvent, kind, movieObject, mandatoryUpdate, updateTimelineProps, redrawObjectOnTimeline, moveShift == null ? new Point() : moveShift.Value);
            RaiseEvent(eventArgs);
        }
        #endregion

        /// <summary>
        /// Holds the current movie position
        /// </summary>
        protected double CurrentPosition;

        /// <summary>
        /// The MovieObject meant for this Control
        /// </summary>
        public MovieObject MovieObject { get; protected set; }

        /// <summary>
        /// Create a new Instance of this Control and bind it to the given Movieobject
        /// </summary>
        /// <param name="obj"></param>
        public MOBaseControl(MovieObject obj)
        {
            MovieObject = obj;
        }

        /// <summary>
        /// Create a Context Menu to this Control using the static resource as ContextMenu
        /// </summary>
        /// <param name="tl_ctrl">The current Timeline Control</param>
        public void CreateContextMenu(MOBaseTimeline tl_ctrl)
        {
            // With no timeline control, the existing ContextMenu is left as it is, because the
            // menu items bind against the timeline control as their DataContext.
            if (tl_ctrl != null)
            {
                ContextMenu = new ContextMenu();
                // The DataContext is set before the style is applied, so bindings in the styled
                // items resolve against the timeline control and not against this control.
                ContextMenu.DataContext = tl_ctrl;
                ContextMenu.Style = Application.Current.Resources["FBEditorMOBaseContextMenu"] as Style;

                //here we change some menu items for different types of MOV, at least for now
                foreach (var item in ContextMenu.Items)
                {
                    var menuitem = (item as MenuItem);
                    // Menu items tagged "removeonscreen" come from the shared context menu style
                    // but are hidden on this on-screen control. The tag must be exactly that
                    // string; items that are not MenuItems are passed over.
                    if ((menuitem?.Tag is string) && ((string)menuitem.Tag) == "removeonscreen")
                        menuitem.Visibility = Visibility.Collapsed;

                }
            }
        }

        #region Virtual functions
        /// <summary>
        /// Called if the Edit Mode has Changed
        /// </summary>
        protected virtual void IsEditModeChanged()
        {

        }

        /// <summary>
        /// Called from Timeline to start editing the Object via Mouse Clicks.
        /// Normally called by mouse click in the timeline
        /// </summary>
        /// <param name="StartDrag"></param>
        public virtual void StartEdit(bool StartDrag)
        {
        }

        public MOBase OrigProps { get; private set; }

        /// <summary>
        /// Display the values in the control
        /// </summary>
        /// <param name="props"></param>
        public virtual void SetProperties(MOBase props)
        {
            BBLog.InfoD(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Handing in the very instance already held skips everything, so no second
            // PropertyChanged subscription is added. A different instance replaces Props without
            // unhooking the old one. props must not be null, because Clone is called on it.
            if (Props != props)
            {
                // Props and OrigProps are two separate clones, so edits made through the control
                // change only Props; the caller's object and OrigProps keep the values from the
                // moment of SetProperties.
                Props = props.Clone() as MOBase;
                Props.PropertyChanged += Props_PropertyChanged;
                OrigProps = props.Clone() as MOBase;
            }
            BBLog.InfoD(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        protected bool holdPropertyChanged;

        protected virtual void Props_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Derived controls set this while they write several values into Props themselves, so
            // those writes do not each raise an Action event.
            if (holdPropertyChanged)
                return;

            // Only a Speed change is reported here, as a Changed action with timeline props
            // updated and the object redrawn on the timeline, since speed alters the object's
            // length there. Other properties are left to derived controls.
            if (e.PropertyName == "Speed")
            {
                RaiseActionEvent(MOBaseControlActionKind.Changed, this.MovieObject, false, true, true);   
            }
        }

        /// <summary>
        /// Checks if the given MOBase Objects is different from this Control
        /// </summary>
        /// <param name="props">the MOBase Objects to compare</param>
        /// <param name="visualChanged">set to true if the visual appearence of the Object in the movie changed</param>
        /// <returns>True if they are different</returns>
        public virtual bool HasChanged(MOBase props, out bool visualChanged)
        {
            visualChanged = false;
            return false;
        }
        /// <summary>
        /// Get the Values from the Control into a MOBase Object
        /// </summary>
        /// <param name="props"></param>
        /// <param name="visualChanged">set to true if the visual appearence of the Object in the movie changed</param>
        /// <returns>True of props are different to before</returns>
        public virtual bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // This method only reports the result of HasChanged. Derived controls that copy values
            // back into props override it.
            var res = HasChanged(props, out visualChanged);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", res, visualChanged);
            return res;
        }


        /// <summary>
        /// Called if the position changes. UserControl can process stuff here.
        /// </summary>
        /// <param name="position"></param>
        public virtual void CurrentPositionChanged(double position)
        {
            CurrentPosition = position;

            // Hidden rather than Collapsed keeps the control's layout space, so its size and
            // placement stay the same while the play position is outside the object's visible time
            // span.
            if (MovieObject.IsVisibleAtTime(CurrentPosition))
                Visibility = Visibility.Visible;
            else
                Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Process key down event. Return true if handled
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public virtual bool ProcessKeyDown(KeyEventArgs e)
        {
            return false;
        }
        

        #endregion
    }
}
