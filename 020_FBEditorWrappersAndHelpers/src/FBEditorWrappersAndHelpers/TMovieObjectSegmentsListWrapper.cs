/*
 * Segment list for a wrapped movie object; it only keeps the movie-object wrapper passed to its
 * constructor.
 */
using FBEditorCore;
using System.Reflection;
using BBLogLibraryCore;

namespace FBEditorWrappersAndHelpers {
	internal class TMovieObjectSegmentsListWrapper : TFBMovieObjectSegmentsList {
		TMovieObjectWrapper pMovieObjectWrapper;
		public TMovieObjectSegmentsListWrapper( TMovieObjectWrapper pMovieObjectWrapper ) {
			using( AutoLog pAutoLog = new AutoLog( MethodInfo.GetCurrentMethod() ) ) {
				this.pMovieObjectWrapper = pMovieObjectWrapper;
			}
		}
	}
}
