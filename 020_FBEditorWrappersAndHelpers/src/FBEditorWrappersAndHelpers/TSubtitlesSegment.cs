/*
 * A TSegment subtype whose constructor passes its manager, ID and movie object IDs to the base and
 * runs only an empty AutoLog scope.
 */
using BBLogLibraryCore;

using System.Reflection;

namespace FBEditorWrappersAndHelpers
{
    public class TSubtitlesSegment : TSegment
    {
        public TSubtitlesSegment(TSegmentsManager pSegmentsManager, int iID, int iBaseMovieObjectId, int iCurrentMovieObjectId)
            : base(pSegmentsManager, iID, iBaseMovieObjectId, iCurrentMovieObjectId)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
            }
        }
    }
}
