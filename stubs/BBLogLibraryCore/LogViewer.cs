// Stands in for the log viewer window of the maker's BBLogLibraryCore: the recorder (022 MainWindow.cs)
// adds FFmpeg debug entries to it. Here an entry goes to the program's log.
namespace BBLogLibraryCore
{
    public class LogEntry
    {
        public string Text { get; private set; }
        public pViewLogWindow.BBLogLibraryViewMainWindow.LogLevel Level { get; private set; }
        public string Source { get; private set; }
        public pViewLogWindow.BBLogLibraryViewMainWindow.LogEntryType Type { get; private set; }

        public LogEntry(string text, pViewLogWindow.BBLogLibraryViewMainWindow.LogLevel level, string source, pViewLogWindow.BBLogLibraryViewMainWindow.LogEntryType type)
        {
            Text = text;
            Level = level;
            Source = source;
            Type = type;
        }
    }
}

namespace pViewLogWindow
{
    public class BBLogLibraryViewMainWindow
    {
        public enum LogLevel { Error, Warning, Info }

        public enum LogEntryType { common, ffmpeg }

        public static void AddEntryS(BBLogLibraryCore.LogEntry entry)
        {
            BBLogLibraryCore.BBLog.Info("[{0}/{1}] {2}", entry.Source, entry.Level, entry.Text);
        }
    }
}
