using System;
namespace FBProHubUI.Previewer
{
    /// <summary>
    /// Datastructure used to specify an aspect ratio
    /// containing default width and height attributes.
    /// </summary>
    public class VideoEditorAspectRatio
    {
        /// <summary>
        /// Helper gives the predefined aspect ratio definition for a given aspect.
        /// </summary>
        /// <param name="ratio">Aspect  ratio value to test</param>
        /// <returns>The predefined aspect if found.  Null if the aspect is not in the predefined list</returns>
        public static VideoEditorAspectRatio GetPredefinedAspectRatio(double ratio)
        {
            // Entries are checked in list order and the first one within tolerance wins.
            foreach (VideoEditorAspectRatio aspectRatio in AspectRatioList)
            {
                if (aspectRatio.Equals(ratio)) return aspectRatio;
            }

            // Callers must handle null for any ratio not in the predefined list.
            return null;
        }

        /// <summary>
        /// Helper to compare two aspect ratio values within the rounding tolerance.
        /// </summary>
        /// <param name="ratio1">First ratio</param>
        /// <param name="ratio2">Second ratio</param>
        public static bool AreRatiosEqual(double ratio1, double ratio2)
        {
            // Strict less-than against a 0.005 tolerance, so 1.7777 matches 16/9 (1.77778) but a
            // ratio 0.005 or more away from every entry matches nothing.
            return (Math.Abs(ratio1 - ratio2) < AspectRatioRound);
        }

        /// <summary>
        /// Predefined aspect ratios.
        /// </summary>
        public static VideoEditorAspectRatio[] AspectRatioList = new VideoEditorAspectRatio[]
                                                                     {
                                                                         new VideoEditorAspectRatio(21.333333, 9, 2560, 1080),  // 2.37:1 but most closely represents 21:9
                                                                         new VideoEditorAspectRatio(16, 9, 1280, 720),          // 1.78:1 exactly
                                                                         new VideoEditorAspectRatio(4, 3, 640, 480),
                                                                         new VideoEditorAspectRatio(1, 1, 640, 640),
                                                                         new VideoEditorAspectRatio(9, 16, 720, 1280),          // 1.78inv
                                                                     };
        /// <summary>
        /// Tolerance of 0.005 keeps the list entries well apart; 4:3 (1.333) and 1:1 differ by far
        /// more than this.
        /// </summary>
        private static readonly double AspectRatioRound = 0.005;

        /// <summary>
        /// Returns the aspect ratio (X/Y) as a single double
        /// </summary>
        public double Value { get { return X / Y; } }

        /// <summary>
        /// Horizontal part of the aspect ratio
        /// </summary>
        public double X;

        /// <summary>
        /// Vertical part of the aspect ratio
        /// </summary>
        public double Y;
        /// <summary>
        /// For 9:16 the default is 720 wide by 1280 high, so width is not always the larger side.
        /// </summary>
        public int DefaultWidth;
        public int DefaultHeight;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x">Horizontal part of the aspect ratio</param>
        /// <param name="y">Vertical part of the aspect ratio</param>
        /// <param name="defaultWidth">Value of maximum width valid for the requested aspect</param>
        /// <param name="defaultHeight">Value of cooresponding height</param>
        public VideoEditorAspectRatio(double x, double y, int defaultWidth, int defaultHeight)
        {
            X = x;
            Y = y;
            DefaultWidth = defaultWidth;
            DefaultHeight = defaultHeight;
        }

        #region Equatable
        /// <summary>
        /// Equals - compares the ratio value with another aspect ratio or a numeric ratio within tolerance
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // An aspect ratio object is compared by its X/Y value, so 32:18 equals 16:9 even
            // though X and Y differ.
            if(obj is VideoEditorAspectRatio) return Equals((obj as VideoEditorAspectRatio).Value);

            try
            {
                // Numbers of any convertible type are compared against Value; a null obj converts
                // to 0 and so never matches a real ratio.
                return AreRatiosEqual(Convert.ToDouble(obj), Value);
            }
            catch
            {
                // not comparable
            }
            // Strings that do not parse and other types that cannot convert end up here instead of
            // throwing.
            return false;
        }

        /// <summary>
        /// Overriden to return a hascode based on the attribute values in the object.  Calculates a simple
        /// hash table value based on current attribute values.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                int hash = 17;
                // Hash uses raw X and Y, so two objects that Equals treats as equal, such as 32:18
                // and 16:9, can hash differently.
                hash = hash * 23 + X.GetHashCode();
                hash = hash * 23 + Y.GetHashCode();
                
                return hash;
            }
        }
        #endregion
    }
}
