/*
 * These are the depth constants and nested types MOManager uses. The main one is per-object edit
 * state that places a movie object's control inside a parent Grid in depth order; the rest are
 * enums for init mode, depth adjustment and audio switches. AddControl first clears any earlier
 * placement through RemoveControl. It then wraps the control in a new Grid container and inserts
 * it among the parent's children so lower depths come first. RemoveControl detaches that container
 * and recursively removes the containers of sibling elements.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.Data;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        public static readonly double DefaultObjectDuration = 10;
        /// <summary>
        /// By value, subtitles sit far above the ordinary depths that begin at StartDepth, and
        /// background sits below them at zero.
        /// </summary>
        public static readonly int SubtitlesDepth = 1000000;
        public static readonly int BackgroundDepth = 0;
        public static readonly int StartDepth = 100;
		
        /// <summary>
        /// Ties one movie object to its control and the Grid container that holds it in the parent;
        /// Container is null while the control is not placed.
        /// </summary>
        public class EditObjectElement
        {
            public MovieObject Object;
            public MOBaseControl Control;
            public Grid Container;
            public List<EditObjectElement> Siblings { get; private set; } = new List<EditObjectElement>();
            public bool Changed;
            public bool VisualChanged;
            public bool HoldChangeAction;
            public CancellationTokenSource CancelToken = new CancellationTokenSource();
            public ManualResetEvent AsyncCodeActiveEvent = new ManualResetEvent(true);

            public void AddControl(Grid parent)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

                // Removing first means a repeated call never leaves a second container behind, but
                // it also removes every sibling's container.
                RemoveControl();

                if (Control != null)
                {
                    // Finds the first container whose control is deeper than this object; for
                    // example, with existing depths 100 and 200 and this object at 150, i ends at
                    // 1. Equal depths are placed after the existing ones.
                    int i = 0;
                    foreach (var c in parent.Children)
                    {
                        // Children that are not Grids yield null here and are counted past without
                        // stopping.
                        MOBaseControl child = (c as Grid)?.Children[0] as MOBaseControl;
                        if (child != null && child.MovieObject.Depth > Object.Depth)
                        {
                            break;
                        }
                        i++;
                    }

                    Container = new Grid();
                    parent.Children.Insert(i, Container);
                    Container.Children.Add(Control);
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }

            public void RemoveControl()
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

                if (Container != null)
                {
                    Container.Children.Remove(Control);
                    (Container.Parent as Grid)?.Children.Remove(Container);
                    Container = null;
                    // Siblings are only cleared when this element itself had a container.
                    foreach (var sibling in Siblings)
                    {
                        sibling.RemoveControl();
                    }
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }
        }
        
        public enum MOManagerInitMode
        {
            Normal = 0,
            ProcessInitialVideo,
            ProcessFBv5Project,
        }
		
        public enum MovieObjectDepthAdjustType
        {
            BringToFront = 0,
            BringForward,
            SendBackward,
            SendToBack,
        }
        public enum SwitchAudioParameterKind
        {
            Mute = 0,  
            FadeIn,
            FadeOut,
        }
    }
}
