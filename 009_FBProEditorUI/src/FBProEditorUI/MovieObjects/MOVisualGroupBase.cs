using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FBProEditorUI.MovieObjects
{
  /// <summary>
  /// Class that represents the visual layout for group of MovieObjects
  /// </summary>
  public class MOVisualGroupBase : MOVisualBase
  {
    /// <summary>
    /// Arrow cursor required for MovieObject in the group in order to change the mouse cursor when you move the mouse in it
    /// </summary>
    /// <returns>System.Windows.Input.Cursor value</returns>
    public override Cursor GetCursor()
    {
      return Cursors.Arrow;
    }

    /// <summary>
    /// Group itself cannot be put to the frame, so always retuns false
    /// </summary>
    /// <param name="timePos">Time in seconds</param>
    /// <param name="pnt">Coordinates of the point in the visual in relative 0..1 coordinates</param>
    /// <returns>False</returns>
    public override bool Contains(double timePos, Point pnt, Transform visualTransform)
    {
      return false;
    }

    /// <summary>
    /// Moves the group to specified offset of relative project coordinates
    /// </summary>
    /// <param name="timePos">Time in seconds</param>
    /// <param name="x">X (Horizontal) offset as relative value 0..1</param>
    /// <param name="y">Y (Vertical) offset as relative value 0..1</param>
    public override void Offset(double? timePos, double x, double y)
    {
      base.Offset(timePos, x, y);

      if (Owner != null)
      {
        // Each visual sibling gets the same offset, so the members keep their positions relative
        // to the group.
        foreach (var i in Owner.Siblings.Where(s => s.IsVisual))
        {
          i.MOVisualBase.Offset(timePos, x, y);
        }
      }
    }

    /// <summary>
    /// Changes size of the group by specifyed scale
    /// </summary>
    /// <param name="timePos">Time in seconds</param>
    /// <param name="scale">Scale value to be used to change group size</param>
    public override void Scale(double? timePos, double scale)
    {
      base.Scale(timePos, scale);

      if (Owner != null)
      {
        // Each visual sibling gets the same scale factor as the group.
        foreach (var i in Owner.Siblings.Where(x => x.IsVisual))
        {
          i.MOVisualBase.Scale(timePos, scale);
        }
      }

    }

    /// <summary>
    /// Center the group and scale it to fill it as much as possible considerring aspect ratio
    /// </summary>
    /// <param name="timePos">Time in seconds</param>
    public override void CenterAndFill(double? timePos = null)
    {
      base.CenterAndFill(timePos);

      if (Owner != null)
      {
        // Only the rotation of members is reset here; their position and size are not refitted
        // individually.
        foreach (var i in Owner.Siblings.Where(x => x.IsVisual))
        {
          i.MOVisualBase.Angle = 0.0;
        }
      }
    }

    /// <summary>
    /// Center the group and scale it to fit project size as much as possible considerring aspect ratio
    /// </summary>
    /// <param name="timePos">Time in seconds</param>
    public override void CenterAndFit(double? timePos = null)
    {
      base.CenterAndFit(timePos);

      if (Owner != null)
      {
        // As in CenterAndFill, member angles are reset to 0 after the group is fitted.
        foreach (var i in Owner.Siblings.Where(x => x.IsVisual))
        {
          i.MOVisualBase.Angle = 0.0;
        }
      }
    }

    /// <summary>
    /// Center the group to projcect center
    /// </summary>
    /// <param name="timePos">Time in seconds</param>
    public override void Center(double? timePos = null, Point? centerPoint = null)
    {
      base.Center(timePos, centerPoint);

      if (Owner != null)
      {
        // Centering also resets every visual member's angle to 0.
        foreach (var i in Owner.Siblings.Where(x => x.IsVisual))
        {
          i.MOVisualBase.Angle = 0.0;
        }
      }
    }
  }
}
