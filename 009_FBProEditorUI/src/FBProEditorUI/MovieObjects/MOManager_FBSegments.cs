using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;

namespace FBProEditorUI.MovieObjects
{
	public partial class MOManager
	{
	}
}
