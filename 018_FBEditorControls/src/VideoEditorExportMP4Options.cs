/*
 * Plain data holder with public mutable fields for frame size, a frame-rate pair and video and
 * audio encoder choices.
 */
using FBTypesCore;
using System;

namespace FBEditorControls
{
    public class VideoEditorExportMP4Options
    {
        public int Width;
        public int Height;
        public Tuple<long, long> FPS;
        public TVideoEncoderInfoCore videoEncoder;
        public TAudioEncoderInfoCore audioEncoder;
    }
}
