using System.Reflection.Emit;
using System.Reflection;

using BBLogLibraryCore;
namespace FBEditorWrappersAndHelpers
{
	/// <summary>
	/// Segment kind for images; it adds nothing to TSegment, so the type itself is what tells it
	/// apart. An image put in as a video track is handed back as a video segment.
	/// </summary>
	public class TImageSegment : TVideoSegment
	{
		#region CONSTRUCTOR
		public TImageSegment( TSegmentsManager pSegmentsManager, int iID, int iBaseMovieObjectId, int iCurrentMovieObjectId ) : base( pSegmentsManager, iID, iBaseMovieObjectId, iCurrentMovieObjectId )
		{
			using( AutoLog pAutoLog = new AutoLog( MethodInfo.GetCurrentMethod() ) )
			{

			}
		}
		#endregion
	}
}
