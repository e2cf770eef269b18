/*
 * Progress report that pairs the director's current stage with a percentage.
 */
namespace FBProEditorUI.AIDirector.Contracts
{
    public class AiDirectorProgress
    {
        public AiDirectorStage Stage { get; set; }
        public double Percent { get; set; }
    }
}
