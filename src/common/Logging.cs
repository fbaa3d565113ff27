using System;
using System.IO;

namespace calravia.common.Logging
{
    /// <summary>
    /// Raised for every line that is written; curLevel is the level the line was written at.
    /// </summary>
    public delegate void OnLogHandler(int curLevel, string text);

    /// <summary>
    /// Writes time-stamped lines to logFolder\logName.log. A line is written at level 1, or at
    /// level 3 while the file transfer mode is on, and only when that level is within the level
    /// given to the constructor (0 turns the file off).
    /// </summary>
    public class Logger
    {
        private const int NormalLevel = 1;
        private const int FileTransferLevel = 3;
        private readonly object _sync = new object();
        private readonly int _level;
        private bool _fileTransferMode;

        public event OnLogHandler OnLog;

        public string FileName { get; private set; }

        public Logger(string logFolder, string logName, int level)
        {
            _level = level;
            Directory.CreateDirectory(logFolder);
            FileName = Path.Combine(logFolder, logName + ".log");
        }

        public int GetLevel()
        {
            return _level;
        }

        public void SetFileTransferLogMode()
        {
            _fileTransferMode = true;
        }

        public void ResetFileTransferLogMode()
        {
            _fileTransferMode = false;
        }

        public void Log(string format, params object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Write(_fileTransferMode ? FileTransferLevel : NormalLevel, text);
        }

        public void LogException(string sourceDesc, Exception ex)
        {
            Write(NormalLevel, sourceDesc + " " + ex);
        }

        private void Write(int curLevel, string text)
        {
            if (curLevel > _level)
            {
                return;
            }
            lock (_sync)
            {
                File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
            if (OnLog != null)
            {
                OnLog(curLevel, text);
            }
        }
    }
}

namespace calravia.common.ProtocolLogging
{
    /// <summary>
    /// The logger of the protocol library; it writes as calravia.common.Logging.Logger does.
    /// </summary>
    public class Logger : calravia.common.Logging.Logger
    {
        public Logger(string logFolder, string logName, int level) : base(logFolder, logName, level)
        {
        }
    }
}
