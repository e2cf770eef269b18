/*
 * Carries the details of an action on a movie object control through a WPF routed event. It holds
 * the kind of action, the object it concerns, flags that tell listeners what to refresh, and, for
 * moves, the shift that was applied. All values are fixed at construction.
 */
using System.Windows;

namespace FBProEditorUI.MovieObjects
{
   public class MOBaseControlActionEventArgs : RoutedEventArgs
   {
      public MOBaseControlActionKind Kind { get; private set; }
      public MovieObject MovieObject { get; private set; }
      public bool MandatoryUpdate { get; private set; }
      public bool UpdateTimelineProps { get; private set; }
      public bool RedrawObjectOnTimeline { get; private set; }
      public bool Result { get; private set; }
      /// <summary>
      /// For a Moved action this is the offset of the control's first corner between before and
      /// after the update, as computed in MOVisualBaseControl.OnUpdateVisual.
      /// </summary>
      public Point MoveShift { get; private set; }

      public MOBaseControlActionEventArgs(
         RoutedEvent id, MOBaseControlActionKind kind, MovieObject movieObject, bool mandatoryUpdate,
         bool updateTimelineProps, bool redrawObjectOnTimeline, Point moveShift) : base(id)
      {
         Kind = kind;
         MovieObject = movieObject;
         MandatoryUpdate = mandatoryUpdate;
         UpdateTimelineProps = updateTimelineProps;
         RedrawObjectOnTimeline = redrawObjectOnTimeline;
         MoveShift = moveShift;
      }
   }
}
