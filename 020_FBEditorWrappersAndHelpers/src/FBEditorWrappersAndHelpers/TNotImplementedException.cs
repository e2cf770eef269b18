/*
 * An exception that, when built with a message, logs the error through BBLog and shows a
 * task-modal, topmost Win32 error box naming the method, all before it can be thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace FBEditorWrappersAndHelpers
{
    class TNotImplementedException : Exception
    {
        const int MB_OK = 0x00000000;
        const int MB_ICONWARNING = 0x00000030;
        const int MB_ICONERROR = 0x00000010;
        const int MB_SYSTEMMODAL = 0x00001000;
        const int MB_TOPMOST = 0x00040000;
        const int MB_TASKMODAL = 0x00002000;
        [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
        public static extern int MessageBoxMethod(IntPtr hWnd, String text, String caption, uint type);
        /// <summary>
        /// The parameterless constructor neither logs nor shows a box.
        /// </summary>
        public TNotImplementedException( ) { }
        static void DisplayMessage( MethodBase pMethodBase, string message ) {
            String sEntry = String.Format( "{0}.{1}.{2}", pMethodBase.ReflectedType.Namespace, pMethodBase.ReflectedType.Name, pMethodBase.Name );
            // MessageBox returns only once the user closes the box, so constructing the exception
            // waits on the user; its return value is ignored.
            MessageBoxMethod( IntPtr.Zero, message + "\n" + sEntry, "Error", MB_ICONERROR | MB_TASKMODAL | MB_TOPMOST );
        }
        /// <summary>
        /// StackFrame(1) is the caller of this constructor, so the log and box name the method that
        /// created the exception.
        /// </summary>
        public TNotImplementedException( string message ) : this( new System.Diagnostics.StackFrame( 1 ).GetMethod(), message ) { }
        public TNotImplementedException( MethodBase pMethodBase, string message ) : base( message ) {
            BBLogLibraryCore.BBLog.Error( pMethodBase, message );
            DisplayMessage( pMethodBase, message );
        }
        public TNotImplementedException( MethodBase pMethodBase, string message, Exception inner ) : base( message, inner ) {
            BBLogLibraryCore.BBLog.Error( pMethodBase, message );
            DisplayMessage( pMethodBase, message );
        }
    }
}
