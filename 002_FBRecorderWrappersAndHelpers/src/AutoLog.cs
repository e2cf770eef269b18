/*
 * Logs Enter on construction and Exit on disposal, so a using block brackets a method in the log.
 */
using System;
using System.Reflection;

namespace FBRecorderWrappersAndHelpers;

public class AutoLog : IDisposable
{
    private MethodBase pMethodBase;

    public AutoLog(MethodBase pMethodBase)
    {
        this.pMethodBase = pMethodBase;

        BBLogLibraryCore.BBLog.Info(pMethodBase, "Enter");
    }

    public void Dispose()
    {
        BBLogLibraryCore.BBLog.Info(pMethodBase, "Exit");
    }
}
