/*
 * Checks resource keys across the solution by reading source as text, not by loading it. Projects
 * come from all.slnx, from top-level folders whose names start with "0", and from the stubs
 * folder. Their .cs and .xaml files, less bin, obj and Remove entries, are read with comments
 * stripped. Regexes collect the keys each file uses and defines. Keys defined in code, resource
 * dictionaries or Application XAML are shared; others count only for their own file and the XAML
 * behind its classes. A second test requires each WinExe project's Application XAML to mention the
 * theme URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ThemeKeys.Tests
{
    /// <summary>
    /// Reads the XAML and C# of the built parts (projects listed in all.slnx or whose csproj exists)
    /// as text: every resource key they ask for must be defined where the program can find it.
    /// </summary>
    public class ThemeKeysTests
    {
        /// <summary>
        /// Matched as plain text, so any mention in Application XAML counts as merging it.
        /// </summary>
        const string ThemeUri = "NorvoFenNew;component/Themes/FBTheme.xaml";

        static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder until a directory holds all.slnx.
            while (!File.Exists(Path.Combine(dir.FullName, "all.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        class SourceFile
        {
            public string Path, Text;
            public bool IsXaml => Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase);
        }

        class Project
        {
            public string Dir, Csproj;
            public List<SourceFile> Files;
        }

        /// <summary>
        /// XAML uses are {StaticResource Key} or {DynamicResource ResourceKey=Key}, with keys made
        /// only of word characters and dots.
        /// </summary>
        static readonly Regex XamlUse = new Regex(@"\{(?:Static|Dynamic)Resource\s+(?:ResourceKey=)?([\w.]+)\s*\}");
        /// <summary>
        /// Code uses are FindResource("k"), SetResourceReference(x, "k") and Resources["k"] when
        /// not followed by a single = (an assignment is a definition, while == stays a use).
        /// </summary>
        static readonly Regex CodeUse = new Regex(@"(?:FindResource\(\s*|Resources\[\s*|SetResourceReference\([^,()]+,\s*)""([^""]+)""(?:\s*\)|\s*\](?!\s*=[^=]))");
        /// <summary>
        /// Code definitions are Resources["k"] = ... or Resources.Add("k"...).
        /// </summary>
        static readonly Regex CodeDef = new Regex(@"Resources(?:\[\s*""([^""]+)""\s*\]\s*=[^=]|\.Add\(\s*""([^""]+)"")");
        /// <summary>
        /// Keys containing a brace, such as markup-extension keys, are skipped.
        /// </summary>
        static readonly Regex XamlDef = new Regex(@"x:Key=""([^""{]+)""");

        /// <summary>Projects of the parts and stubs that build now, with the files they compile.</summary>
        static List<Project> BuiltProjects()
        {
            var listed = Regex.Matches(File.ReadAllText(Path.Combine(Root, "all.slnx")), @"Path=""([^""]+\.csproj)""")
                .Cast<Match>().Select(m => Path.GetFullPath(Path.Combine(Root, m.Groups[1].Value)));
            var existing = Directory.GetDirectories(Root, "0*").Concat(Directory.GetDirectories(Path.Combine(Root, "stubs")))
                .SelectMany(d => Directory.GetFiles(d, "*.csproj"));
            // A project both listed and found on disk appears once; listed paths whose csproj does
            // not exist are dropped.
            return listed.Concat(existing).Where(File.Exists).Select(Path.GetFullPath).Distinct().Select(csproj =>
            {
                string dir = Path.GetDirectoryName(csproj);
                // Files the csproj leaves out of the build, e.g. <Compile Remove="src\Module1.cs" />.
                var removed = Regex.Matches(File.ReadAllText(csproj), @"<(?:Compile|Page)\s+Remove=""([^""]+)""").Cast<Match>()
                    .SelectMany(m => m.Groups[1].Value.Split(';'))
                    .Select(p => new Regex("^" + Regex.Escape(p.Replace('\\', '/')).Replace(@"\*\*/", "(.*/)?").Replace(@"\*", "[^/]*") + "$", RegexOptions.IgnoreCase))
                    .ToList();
                var files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
                    .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/'))
                    .Where(rel => !rel.StartsWith("obj/") && !rel.StartsWith("bin/") && !removed.Any(r => r.IsMatch(rel)))
                    .Select(rel => new SourceFile { Path = Path.Combine(dir, rel), Text = StripComments(File.ReadAllText(Path.Combine(dir, rel)), rel.EndsWith(".xaml")) })
                    .ToList();
                return new Project { Dir = dir, Csproj = csproj, Files = files };
            }).ToList();
        }

        static string StripComments(string text, bool xaml)
        {
            // In C#, only lines that are wholly // comments are removed; trailing and block
            // comments stay.
            return xaml ? Regex.Replace(text, "<!--.*?-->", "", RegexOptions.Singleline) : Regex.Replace(text, @"^\s*//.*$", "", RegexOptions.Multiline);
        }

        static IEnumerable<string> Uses(SourceFile file)
        {
            return (file.IsXaml ? XamlUse : CodeUse).Matches(file.Text).Cast<Match>().Select(m => m.Groups[1].Value);
        }

        static IEnumerable<string> Definitions(SourceFile file)
        {
            // Each CodeDef match fills only one of its two groups, so concatenating them yields
            // the single key.
            return file.IsXaml ? XamlDef.Matches(file.Text).Cast<Match>().Select(m => m.Groups[1].Value)
                : CodeDef.Matches(file.Text).Cast<Match>().Select(m => m.Groups[1].Value + m.Groups[2].Value);
        }

        /// <summary>Root element of a XAML file: ResourceDictionary, Application, Window...</summary>
        static string RootElement(SourceFile file)
        {
            // Takes the first tag whose name is followed by a space or >; the XML declaration does
            // not match, because ? is not a word character.
            return Regex.Match(file.Text, @"<(?:\w+:)?(\w+)[\s>]").Groups[1].Value;
        }

        [Fact]
        public void EveryResourceKeyIsDefined()
        {
            var projects = BuiltProjects();
            var all = projects.SelectMany(p => p.Files).ToList();
            // Keys any window can reach: resource dictionaries (the theme, Generic.xaml), the
            // Application resources, and keys code adds to resources.
            var shared = new HashSet<string>(all.Where(f => !f.IsXaml || RootElement(f) == "ResourceDictionary" || RootElement(f) == "Application")
                .SelectMany(Definitions));
            var missing = new List<string>();
            // Only folders whose names start with "0" are checked for uses; stub projects only
            // supply definitions.
            foreach (var project in projects.Where(p => Path.GetFileName(p.Dir).StartsWith("0")))
            {
                foreach (var file in project.Files)
                {
                    // A window's own keys: its XAML, or for code, the XAML of a class the file declares.
                    var classes = file.IsXaml ? new HashSet<string>() : new HashSet<string>(Regex.Matches(file.Text, @"class\s+(\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
                    // A code file's own keys also include XAML in its project whose x:Class short
                    // name matches a declared class: a file with class MainWindow picks up
                    // x:Class="App.MainWindow".
                    var own = new HashSet<string>(project.Files.Where(f => f == file || f.IsXaml && classes.Contains(Regex.Match(f.Text, @"x:Class=""(?:[\w.]*\.)?(\w+)""").Groups[1].Value))
                        .SelectMany(f => f.IsXaml ? XamlDef.Matches(f.Text).Cast<Match>().Select(m => m.Groups[1].Value) : Definitions(f)));
                    // Each undefined key is listed once per file, with the path relative to the
                    // root.
                    missing.AddRange(Uses(file).Where(k => !shared.Contains(k) && !own.Contains(k)).Distinct()
                        .Select(k => k + " (" + file.Path.Substring(Root.Length + 1) + ")"));
                }
            }
            Assert.True(missing.Count == 0, "Undefined resource keys:\n" + string.Join("\n", missing));
        }

        [Fact]
        public void EveryProgramMergesTheTheme()
        {
            // Projects whose csproj sets OutputType WinExe count as programs; each of their
            // Application XAML files must contain ThemeUri.
            var notMerging = BuiltProjects().Where(p => Regex.IsMatch(File.ReadAllText(p.Csproj), @"<OutputType>\s*WinExe"))
                .SelectMany(p => p.Files.Where(f => f.IsXaml && RootElement(f) == "Application" && !f.Text.Contains(ThemeUri)))
                .Select(f => f.Path.Substring(Root.Length + 1)).ToList();
            Assert.True(notMerging.Count == 0, "Application resources that do not merge " + ThemeUri + ":\n" + string.Join("\n", notMerging));
        }
    }
}
