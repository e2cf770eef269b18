namespace FBEditorControls.MovieObjects
{
    /// <summary>
    /// Define how the depth order of an object is changed
    /// </summary>
    public enum ChangeDepthMode
    {
        /// <summary>
        /// Ordered from deepest to topmost move.
        /// </summary>
        SendToBack, SendBackward, BringForward, BringToFront
    }
}
