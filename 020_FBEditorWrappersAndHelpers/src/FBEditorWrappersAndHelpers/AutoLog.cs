using System;
using System.Reflection;
using System.Windows;

using FBTypesCore;
using FBv5UtilitiesCore;
using BBLogLibraryCore;


namespace FBEditorWrappersAndHelpers
{
    /// <summary>
    /// Wrapper that logs when method entres, and exits.
    /// </summary>
    public class AutoLog : IDisposable
    {

        /// <summary>
        /// The method information.
        /// </summary>
        private MethodBase pMethodBase;

        /// <summary>Logs against the calling method.</summary>
        public AutoLog() : this(new System.Diagnostics.StackFrame(1).GetMethod()) { }

        /// <param name="pMethodBase">The method information</param>
        public AutoLog(MethodBase pMethodBase)
        {
            // Kept so that Dispose logs Exit against the same method as Enter.
            this.pMethodBase = pMethodBase;

            BBLog.Info(pMethodBase, "Enter");
        }

        public void Dispose()
        {
            BBLog.Info(pMethodBase, "Exit");
        }

    };

}
