/*
 * Runs a text command console beside the WPF window. The constructor builds a keyword tree from
 * fixed command templates, opens a console and starts a thread that reads lines until input ends.
 * Each line is split into tokens and matched recursively against the tree, which also converts
 * typed values to int, string or double. The resulting list of keyword arguments goes to the
 * CommandProcessor delegate set by the owner, and its result is printed. The tree is built once
 * before the thread starts and only read afterwards; Free aborts the thread and releases the
 * console.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace FBEditor
{
    public class TCommandLineProcessor
    {
        /// <summary>
        /// Wraps kernel32 and user32 calls that give the GUI process a console and point
        /// Console.In, Out and Error at it.
        /// </summary>
        static class TWinConsole
        {
            const uint GENERIC_WRITE = 0x40000000;
            const uint GENERIC_READ = 0x80000000;
            const uint FILE_SHARE_READ = 0x00000001;
            const uint FILE_SHARE_WRITE = 0x00000002;
            const uint OPEN_EXISTING = 0x00000003;
            const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
            const uint ERROR_ACCESS_DENIED = 5;
            const uint ATTACH_PARRENT = uint.MaxValue;

            [DllImport("kernel32.dll")]
            static extern IntPtr GetConsoleWindow();

            [DllImport("kernel32.dll")]
            public static extern void FreeConsole();

            [DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
            
            [DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport(
                "kernel32.dll", 
                CharSet = CharSet.Auto, 
                CallingConvention = CallingConvention.StdCall, 
                SetLastError = true)
            ]
            static extern int AllocConsole();
 
            [DllImport(
                "kernel32.dll", 
                CharSet = CharSet.Auto, 
                CallingConvention = CallingConvention.StdCall, SetLastError = true)
            ]
            static extern uint AttachConsole(uint dwProcessId);
 
            [DllImport(
                "kernel32.dll",
                CharSet = CharSet.Auto,
                CallingConvention = CallingConvention.StdCall,
                SetLastError = true)
            ]
            static extern IntPtr CreateFileW(
                string lpFileName,
                uint   dwDesiredAccess,
                uint   dwShareMode,
                IntPtr lpSecurityAttributes,
                uint   dwCreationDisposition,
                uint   dwFlagsAndAttributes,
                IntPtr hTemplateFile
            );
 
            /// <summary>
            /// With alwaysCreateNewConsole true, short-circuit skips AttachConsole and a new
            /// console is always allocated. With false, it first tries the parent's console. A
            /// failure other than ERROR_ACCESS_DENIED falls back to AllocConsole, while access
            /// denied leaves consoleAttached true. The standard streams are rebound only when
            /// consoleAttached ends up true.
            /// </summary>
            public static void Initialize(IntPtr hMainWindow, bool alwaysCreateNewConsole = true)
            {
                bool consoleAttached = true;
                if ( alwaysCreateNewConsole
                  || (AttachConsole( ATTACH_PARRENT ) == 0
                  && Marshal.GetLastWin32Error() != ERROR_ACCESS_DENIED) )
                {
                    consoleAttached = AllocConsole() != 0;
                }
 
                if ( consoleAttached )
                {
                    InitializeOutStream();
                    InitializeInStream();
                }
                
                // The console window handle and the main window handle go to SetWindowLong with
                // index -8 whether or not a console was obtained.
                IntPtr hConsoleWindow = GetConsoleWindow();
                SetWindowLong(hConsoleWindow, -8, (int)hMainWindow.ToInt64());
            }
 
            /// <summary>
            /// Opens the console output device and routes both Console.Out and Console.Error
            /// through one AutoFlush writer, so each write reaches the console at once. If the open
            /// fails, the existing writers stay.
            /// </summary>
            private static void InitializeOutStream()
            {
                var fs = CreateFileStream("CONOUT$", GENERIC_WRITE, FILE_SHARE_WRITE, FileAccess.Write);
                if (fs != null)
                {
                    var writer = new StreamWriter(fs) { AutoFlush = true };
                    Console.SetOut(writer);
                    Console.SetError(writer);
                }
            }
 
            /// <summary>
            /// Rebinds Console.In to the console input device so that ReadLine in the console
            /// thread reads typed lines. On failure, Console.In is left unchanged.
            /// </summary>
            private static void InitializeInStream()
            {
                var fs = CreateFileStream("CONIN$", GENERIC_READ, FILE_SHARE_READ, FileAccess.Read);
                if (fs != null)
                {
                    Console.SetIn(new StreamReader(fs));
                }
            }
 
            /// <summary>
            /// Opens an existing device by name with CreateFileW. The SafeFileHandle is given
            /// ownership, so the handle is closed when it or its FileStream is disposed. Returns
            /// null instead of throwing when the handle is invalid.
            /// </summary>
            private static FileStream CreateFileStream(string name, uint win32DesiredAccess, uint win32ShareMode, FileAccess dotNetFileAccess)
            {
                var file = new SafeFileHandle(
                    CreateFileW(name, win32DesiredAccess, win32ShareMode, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero),
                    true);
                if (!file.IsInvalid)
                {
                    return new FileStream(file, dotNetFileAccess);
                }
                return null;
            }
        }
        
        /// <summary>
        /// One matched keyword of a typed command. sName is the lowercased keyword, and dictValues
        /// maps each value name declared after it in the template to its converted value, e.g. left
        /// to 10.
        /// </summary>
        public class TArgument
        {
            public string sName;
            public Dictionary<string, object> dictValues;

            public TArgument()
            {
                dictValues = new Dictionary<string,object>();
            }
        }

        /// <summary>
        /// Handler for a parsed command. Item1 reports success; Item2 holds the error text, or a
        /// result that is printed when it is non-empty.
        /// </summary>
        public delegate Tuple<bool, string> TCommandProcessor(List<TArgument> args);

        /// <summary>
        /// Command templates, shown verbatim by help and parsed into dictCommandsTree.
        /// </summary>
        List<string> listCommands;
        /// <summary>
        /// Tree of nested Dictionary&lt;string, object&gt;. Each key is a lowercase keyword leading
        /// to its child node, except the reserved key "$values", which holds a
        /// Dictionary&lt;string, Type&gt; of the values that must follow that keyword.
        /// </summary>
        Dictionary<string, object> dictCommandsTree;
        Thread consoleThread;
        public TCommandProcessor CommandProcessor;

        /// <summary>
        /// The tree is filled before the thread starts because ConsoleThread prints it right away.
        /// The console is set up first so the thread's Console calls use the new streams.
        /// </summary>
        public TCommandLineProcessor(IntPtr hMainWindow)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FillCommandsList();

            // Allocate console window
            TWinConsole.Initialize(hMainWindow);
            consoleThread = new Thread(ConsoleThread);
            consoleThread.Start();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Aborts the reader thread, which may be blocked in Console.ReadLine, then detaches the
        /// process from its console.
        /// </summary>
        public void Free()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (consoleThread != null)
            {
                consoleThread.Abort();
            }
            TWinConsole.FreeConsole();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Prints the tree once, then loops through prompt, read and dispatch. A null line means
        /// console input has ended and stops the thread; empty lines go on to ProcessCommand, which
        /// reports them.
        /// </summary>
        void ConsoleThread()
        {
            PrintCommandsTree(dictCommandsTree, "");
            Console.WriteLine("Console has been initialized.\r\nType help to list the available commands.");
            while (true)
            {
                DisplayPrompt();
                string sLine = Console.ReadLine();
                if (sLine == null)
                {
                    break;
                }
                ProcessCommand(sLine);
            }
        }

        /// <summary>
        /// Recursive matcher. Each call consumes one keyword at allArgs[iArgPosition], then the
        /// values its node declares, and recurses into that node. Input may end only at a node with
        /// no keywords left, i.e. empty or holding just "$values"; otherwise the choices are
        /// listed. Example: "get movie" stops at the movie node, whose children are length and
        /// size, giving "One of the following arguments required: length or size". Matched keywords
        /// stay in listArguments even when a later step fails.
        /// </summary>
        Tuple<bool, string> ParseCommandLine(List<string> allArgs, int iArgPosition, List<TArgument> listArguments, Dictionary<string, object> dictCommandsTree)
        {
            if (iArgPosition >= allArgs.Count)
            {
                if (dictCommandsTree.Count == 0 || (dictCommandsTree.Count == 1 && dictCommandsTree.ContainsKey("$values")))
                {
                    return new Tuple<bool, string>(true, "");
                }
                string sCommands = "";
                foreach (var item in dictCommandsTree)
                {
                    if (item.Key != "$values")
                    {
                        if (sCommands.Length > 0)
                        {
                            sCommands += " or ";
                        }
                        sCommands += item.Key;
                    }
                }
                return new Tuple<bool, string>(false, string.Format("One of the following arguments required: {0}", sCommands));
            }
            else
            {
                if (dictCommandsTree.Count == 0)
                {
                    return new Tuple<bool, string>(false, string.Format("Unexpected argument: {0}", allArgs[iArgPosition]));
                }
                // Keywords match case-insensitively because the tree keys were lowercased when
                // built. "$values" is refused so the reserved key can't be typed as a keyword.
                string sArg = allArgs[iArgPosition].ToLower();
                if (sArg == "$values" || !dictCommandsTree.ContainsKey(sArg))
                {
                    return new Tuple<bool, string>(false, string.Format("Invalid keyword '{0}'", allArgs[iArgPosition]));
                }

                TArgument taArgument = new TArgument();
                taArgument.sName = sArg;
                listArguments.Add(taArgument);
                iArgPosition++;
                Dictionary<string, object> dictLevel = (Dictionary<string, object>)dictCommandsTree[sArg];

                // add values to argument
                if (dictLevel.ContainsKey("$values"))
                {
                    // Values are read in the dictionary's enumeration order and converted with
                    // Convert.ChangeType; a missing token or a failed conversion aborts the whole
                    // parse. Example: "set object a size 5 7" yields set, then object with id="a",
                    // then size with width=5 and height=7.
                    Dictionary<string, Type> dictValues = (Dictionary<string,Type>)dictLevel["$values"];
                    if (dictValues.Count > 0)
                    {
                        foreach (var item in dictValues)
                        {
                            if (iArgPosition >= allArgs.Count)
                            {
                                return new Tuple<bool,string>(false, string.Format("Value <{0}:{1}> expected.", item.Key, item.Value));
                            }
                            try
                            {
                                object value = Convert.ChangeType(allArgs[iArgPosition], item.Value);
                                taArgument.dictValues[item.Key] = value;
                                iArgPosition++;
                            }
                            catch (Exception)
                            {
                                return new Tuple<bool, string>(false, string.Format("Invalid value type, required <{0}:{1}>.", item.Key, item.Value));
                            }
                        }
                    }
                }
                return ParseCommandLine(allArgs, iArgPosition, listArguments, dictLevel);
            }
        }
        /// <summary>
        /// Splits the line and matches it against the tree. A lone help is handled here; every
        /// other valid command, exit included, goes to CommandProcessor, and nothing runs if no
        /// processor is set.
        /// </summary>
        void ProcessCommand(string strCommand)
        {
            List<string> allArgs = ExtractAllArgs(strCommand);
            if (allArgs.Count == 0)
            {
                Console.WriteLine("Empty command error.");
                return;
            }

            List<TArgument> listArguments = new List<TArgument>();
            var res = ParseCommandLine(allArgs, 0, listArguments, dictCommandsTree);
            if (res.Item1 == false)
            {
                Console.WriteLine("Invalid command error: {0}", res.Item2);
                Console.WriteLine("Use 'help' to get more information.");
                return;
            }
            // help?
            if (listArguments.Count == 1 && listArguments[0].sName == "help")
            {
                // Reached only when help is the single argument. The help node has no children or
                // values, so a longer line starting with help already failed to parse with
                // "Unexpected argument".
                HelpCommand();
                return;
            }
            // invoke command processor
            if (CommandProcessor != null)
            {
                res = CommandProcessor(listArguments);
                if (res.Item1 == false)
                {
                    Console.WriteLine("Error: {0}", res.Item2);
                }
                else if (res.Item2.Length > 0)
                {
                    Console.WriteLine("Result: {0}", res.Item2);
                }
            }
        }
        void DisplayPrompt()
        {
            Console.Write(">");
        }
        /// <summary>
        /// Lists the raw templates, so placeholders such as &lt;length:int&gt; appear as written.
        /// It always returns success with no result text.
        /// </summary>
        public Tuple<bool, string> HelpCommand()
        {
            foreach (var item in listCommands)
            {
                Console.WriteLine(item);
            }
            return new Tuple<bool, string>(true, "");
        }

        /// <summary>
        /// Reads consecutive &lt;name:type&gt; parts starting at iPartIndex into dictValues and
        /// leaves iPartIndex on the first part that is not one, so the caller continues from there.
        /// A type name other than int, string or double adds no entry, but its part is still
        /// consumed.
        /// </summary>
        void ParseValues(Dictionary<string, Type> dictValues, List<string> commandParts, ref int iPartIndex)
        {
            if (commandParts.Count == iPartIndex)
            {
                return;
            }
            if (commandParts[iPartIndex][0] != '<')
            {
                return;
            }
            string[] parts = commandParts[iPartIndex].TrimStart('<').TrimEnd('>').Split(':');
            if (parts[1] == "int")
            {
                dictValues[parts[0]] = typeof(int);
            }
            else if (parts[1] == "string")
            {
                dictValues[parts[0]] = typeof(string);
            }
            else if (parts[1] == "double")
            {
                dictValues[parts[0]] = typeof(double);
            }
            iPartIndex++;
            ParseValues(dictValues, commandParts, ref iPartIndex);
        }
        /// <summary>
        /// Template builder overload: walks one tokenized template, reusing existing keyword nodes
        /// so that templates sharing a prefix merge. Value placeholders attach to the node of the
        /// keyword before them, and keywords after the values become children of that same node.
        /// For "get object &lt;id:string&gt; size", the object node gets "$values" with id and a
        /// child named size. A later template with values at the same node replaces the earlier
        /// "$values" entry.
        /// </summary>
        void ParseCommandLine(Dictionary<string, object> dictCommandsTree, List<string> commandParts, int iPartIndex)
        {
            if (commandParts.Count == iPartIndex)
            {
                return;
            }
            // first char is <
            if (commandParts[iPartIndex][0] == '<')
            {
                // extract values and exit
                Dictionary<string, Type> dictValues = new Dictionary<string, Type>();
                ParseValues(dictValues, commandParts, ref iPartIndex);
                dictCommandsTree["$values"] = dictValues;
                ParseCommandLine(dictCommandsTree, commandParts, iPartIndex);
                return;
            }

            Dictionary<string, object> dictNextLevel=null;
            string sCommand = commandParts[iPartIndex].ToLower();
            if (dictCommandsTree.ContainsKey(sCommand))
            {
                dictNextLevel = (Dictionary<string, object>)dictCommandsTree[sCommand];
            }
            else
            {
                // command is not yet added, add
                dictNextLevel = new Dictionary<string, object>();
                dictCommandsTree[sCommand] = dictNextLevel;
            }
            ParseCommandLine(dictNextLevel, commandParts, iPartIndex + 1);
        }
        /// <summary>
        /// Depth-first dump of the tree, indenting two spaces per level. "$values" entries are
        /// printed as name:Type lines under the key.
        /// </summary>
        void PrintCommandsTree(Dictionary<string, object> currentNode, string sIndent)
        {
            foreach (var item in currentNode)
            {
                Console.WriteLine("{0}{1}", sIndent, item.Key);
                if (item.Key == "$values")
                {
                    Dictionary<string, Type> dictValue = (Dictionary<string, Type>)item.Value;
                    foreach (var entry in dictValue)
                    {
                        Console.WriteLine("{0}{1}:{2}", sIndent + "  ", entry.Key, entry.Value);
                    }
                }
                else
                {
                    PrintCommandsTree((Dictionary<string, object>)item.Value, sIndent + "  ");
                }
            }
        }
        /// <summary>
        /// Rebuilds dictCommandsTree from scratch, using the same tokenizer as typed input.
        /// </summary>
        void ParseCommandList()
        {
            dictCommandsTree = new Dictionary<string, object>();
            foreach (var item in listCommands)
            {
                List<string> commandParts = ExtractAllArgs(item);
                ParseCommandLine(dictCommandsTree, commandParts, 0);
            }
        }
        void FillCommandsList()
        {
            listCommands = new List<string>()
            {
                "help",
                "exit",
                "get movie length",
                "set movie length <length:int>",
                "get object <id:string> position",
                "get object <id:string> size",
                "set object <id:string> position <left:int> <top:int>",
                "set object <id:string> size <width:int> <height:int>",
                "get movie size"
            };
            ParseCommandList();
        }
        /// <summary>
        /// Splits on whitespace runs and on double-quoted spans. Because the quoted span is a
        /// captured group, Regex.Split keeps it as one token, quotes included, and the empty
        /// strings around it are dropped. Example: get object "a b" size gives get, object, "a b",
        /// size.
        /// </summary>
        List<string> ExtractAllArgs(string strCommand)
        {
            List<string> allArgs = new List<string>(Regex.Split(strCommand, @"\s+|(""[^""]+"")"));
            allArgs.RemoveAll(c => c.Equals(string.Empty));
            return allArgs;
        }
    }
}
