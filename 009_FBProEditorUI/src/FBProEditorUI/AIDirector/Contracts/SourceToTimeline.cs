namespace FBProEditorUI.AIDirector.Contracts
{
    /// <summary>
    /// Maps an ASR source-relative time (ms) to an output-project time (ms).
    /// </summary>
    public delegate uint SourceToTimeline(uint sourceMs);
}
