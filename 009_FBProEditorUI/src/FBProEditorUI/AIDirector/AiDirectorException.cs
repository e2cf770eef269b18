/*
 * Defines an exception type that carries a message together with the underlying exception that
 * caused it, passing both unchanged to the base Exception constructor.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using FBUtils;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Management;
using System.Diagnostics.CodeAnalysis;
using BBLogLibraryCore;

namespace FBProEditorUI.AIDirector
{
    public class AiDirectorException : Exception
    {
        public AiDirectorException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
