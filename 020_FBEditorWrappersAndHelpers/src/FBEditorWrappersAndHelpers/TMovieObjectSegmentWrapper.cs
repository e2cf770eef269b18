/*
 * Represents one segment of a movie object as its owning segments-list wrapper plus a segment id,
 * both fixed at construction.
 */
using FBEditorCore;
using BBLogLibraryCore;
using System.Reflection;
namespace FBEditorWrappersAndHelpers {
	internal class TMovieObjectSegmentWrapper : TFBMovieObjectSegment {
		TMovieObjectSegmentsListWrapper pMovieObjectSegmentsListWrapper;
		public TMovieObjectSegmentWrapper( TMovieObjectSegmentsListWrapper pMovieObjectSegmentsListWrapper, int iSegmentId ) {
			using( AutoLog pAutoLog = new AutoLog( MethodInfo.GetCurrentMethod() ) ) {
				this.pMovieObjectSegmentsListWrapper = pMovieObjectSegmentsListWrapper;
				this.iSegmentId = iSegmentId;
			}
		}

		/// <summary>
		/// The -1 initializer runs first, but the constructor always overwrites it with the passed
		/// id.
		/// </summary>
		int iSegmentId = -1;
	}
}
