namespace FBEditorControls.MovieObjects
{
    /// <summary>
    /// Define what action is need to execute for clicked button
    /// </summary>
    public enum MOBaseControlActionKind
    {
        /// <summary>
        /// Buttons on an object's control panel.
        /// </summary>
        Clone, Remove
    }

    /// <summary>
    /// Define what action is need to execute for timeline MO button
    /// </summary>
    public enum MOBaseTimelineActionKind
    {
        /// <summary>
        /// Buttons on an object's timeline item.
        /// </summary>
        Play, Stop, Clone, Remove
    }
}
