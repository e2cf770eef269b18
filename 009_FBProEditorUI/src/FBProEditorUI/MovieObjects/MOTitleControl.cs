/*
 * Editor control for title objects; it adds only PropsTitle, which casts the shared Props to
 * MOTitle and yields null otherwise.
 */
using PrideVex;
using FBProEditorUI.Data;
using NorvoFenNew;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FBProEditorUI.MovieObjects
{
    public class MOTitleControl : MOBaseControl
    {
        public MOTitle PropsTitle => Props as MOTitle;

        public MOTitleControl(MovieObject obj) : base(obj)
        {
        }

    }
}
