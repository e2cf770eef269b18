namespace MouseUtilities
{
    /// <summary>
    /// How the total duration of a simulated mouse movement is chosen.
    /// </summary>
    public enum MouseTrajectorySpeedAlgorithm
    {
        FixedSpeed,     // constant total duration
        VariableSpeed   // fixed average speed: total time depends on travelled path-length
    }
}
