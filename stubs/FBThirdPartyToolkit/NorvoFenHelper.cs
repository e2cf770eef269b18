// Stands in for FBThirdPartyToolkit.NorvoFenHelper: the same helper as 017's NorvoFen.NorvoFenHelper,
// reached under the toolkit's name (Init is inherited).
namespace FBThirdPartyToolkit
{
    public class NorvoFenHelper : NorvoFen.NorvoFenHelper
    {
    }
}
