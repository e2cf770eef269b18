/*
 * Six stages an AI director run can report, numbered 0 to 5 in declaration order.
 */
namespace FBProEditorUI.AIDirector.Contracts
{
    public enum AiDirectorStage
    {
        AnalyzingSilence,
        BuildingTimeline,
        DetectingZoomTriggers,
        DirectingWebcam,
        GeneratingCallouts,
        Finalizing,
    }
}
