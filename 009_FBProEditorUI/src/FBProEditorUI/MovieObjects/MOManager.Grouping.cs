/*
 * Ungrouping gives every passed object its own freshly generated group id, so none of them share a
 * group afterwards, and refreshes each object's properties.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.Data;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        public void UngroupObjects(MovieObject[] objs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (var o in objs)
            {
                // A separate Guid per object is what splits the group; an empty array changes
                // nothing.
                o.MOBase.GroupId = Guid.NewGuid();
                o.UpdateProperties();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
