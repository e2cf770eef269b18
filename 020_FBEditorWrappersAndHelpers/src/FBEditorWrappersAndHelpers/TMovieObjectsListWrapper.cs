/*
 * Movie-object list type with no members of its own; its constructor only opens a log scope.
 */
using FBEditorCore;
using System.Reflection;
using BBLogLibraryCore;

namespace FBEditorWrappersAndHelpers {
	internal class TMovieObjectsListWrapper : TFBMovieObjectsListCore {
		public TMovieObjectsListWrapper() {
			using( AutoLog pAutoLog = new AutoLog( MethodInfo.GetCurrentMethod() ) ) {
				
			}
		}

	}
}
