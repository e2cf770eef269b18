/*
 * Defines a mouse-pointer segment type that adds no members to TSegment; its constructor hands all
 * four arguments to the base and only opens a log scope.
 */
using System.Reflection.Emit;
using System.Reflection;

using BBLogLibraryCore;
namespace FBEditorWrappersAndHelpers
{
	public class TFBMousePointerSegment : TSegment
	{
		#region CONSTRUCTOR
		public TFBMousePointerSegment( TSegmentsManager pSegmentsManager, int iID, int iBaseMovieObjectId, int iCurrentMovieObjectId ) : base( pSegmentsManager, iID, iBaseMovieObjectId, iCurrentMovieObjectId )
		{
			using( AutoLog pAutoLog = new AutoLog( MethodInfo.GetCurrentMethod() ) )
			{

			}
		}
		#endregion
	}
}
