using System.Collections.Generic;
using FBProEditorUI.AIDirector.Contracts;

namespace FBProEditorUI.AIDirector.Processing
{
    /// <summary>
    /// Result of the webcam director pass.
    /// </summary>
    public class WebcamDirectorResult
    {
        /// <summary>
        /// Null until the webcam director pass assigns it.
        /// </summary>
        public List<WebcamPositionEvent> PositionEvents { get; set; }
    }
}
