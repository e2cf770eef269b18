namespace PrideVex.Social
{
    /// <summary>
    /// Negative values are failure ends; a check for less than zero finds both.
    /// </summary>
    public enum FBOVoiceoverState
    {
        Cancelled = -2,
        Error = -1, // Failed to submit to the server
        Process = 0, // We are processing something on the server
        Completed = 1, // Processing completed
    }
}
