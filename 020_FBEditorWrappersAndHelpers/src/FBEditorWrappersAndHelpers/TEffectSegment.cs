using System.Reflection;

using FBTypesCore;
using FBv5UtilitiesCore;
using FBEditorCore;
using BBLogLibraryCore;


namespace FBEditorWrappersAndHelpers
{
    /// <summary>
    /// A effect segment element
    /// </summary>
    public class TEffectSegment : TSegment
    {

        /// <param name="pSegmentsManager">Segments manager</param>
        /// <param name="iID">Segment ID</param>
        /// <param name="iBaseMovieObjectId">Base media MOVIE object id</param>
        /// <param name="iCurrentMovieObjectId">Current media MOVIE object id</param>
        public TEffectSegment(TSegmentsManager pSegmentsManager, int iID, int iBaseMovieObjectId, int iCurrentMovieObjectId) :
            base(pSegmentsManager, iID, iBaseMovieObjectId, iCurrentMovieObjectId)
        {
            // Only logs entry and exit; all state is set up by the TSegment base.
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {

            }
        }
    }

}
