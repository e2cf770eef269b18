namespace MouseUtilities
{
    /// <summary>
    /// How easing is applied along a simulated mouse path.
    /// </summary>
    public enum MouseTrajectoryEasingMode
    {
        FullDuration,   // default curve shape over the whole path
        TimedWindows    // start/end easing windows
    }
}
