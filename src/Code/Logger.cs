using System.Diagnostics;

namespace PriceChecker1CServer.Code
{
    /// <summary>
    /// Writes timestamped lines to a log file in the root directory. Before Init nothing is
    /// written, so early callers don't fail.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static string? _fileName;
        private static long _maxFileSize;

        public static void Init(string rootDirectory, long maxFileSize)
        {
            _fileName = Path.Combine(rootDirectory, "PriceChecker1CServer.log");
            _maxFileSize = maxFileSize;
        }

        // frame > 0 names the method that many calls above the logger in the line.
        public static void Info(string message, int frame = 0) => Write("INFO", message, frame);
        public static void Warning(string message, int frame = 0) => Write("WARNING", message, frame);
        public static void Error(string message, int frame = 0) => Write("ERROR", message, frame);
        public static void Debug(string message, int frame = 0) => Write("DEBUG", message, frame);

        private static void Write(string level, string message, int frame)
        {
            if (_fileName == null)
            {
                return;
            }

            if (frame > 0)
            {
                message = $"{new StackFrame(frame + 1).GetMethod()?.Name}: {message}";
            }

            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";

            lock (_lock)
            {
                try
                {
                    // The full file is moved aside, so the log never grows past the limit.
                    var info = new FileInfo(_fileName);
                    if (info.Exists && info.Length + line.Length > _maxFileSize)
                    {
                        File.Move(_fileName, Path.ChangeExtension(_fileName, ".old.log"), true);
                    }

                    File.AppendAllText(_fileName, line);
                }
                catch { }
            }
        }
    }
}
