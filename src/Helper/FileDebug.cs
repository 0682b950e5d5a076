/*
 * Writes a day-stamped text debug log under a folder next to the running assembly. Each
 * constructor funnels into InitFileDebug, which opens the file for the current day and optionally
 * writes a start banner. Every public writer first calls CheckDayChange, which closes the file and
 * opens a new one when the calendar day differs from the file's day. The writer then encodes its
 * text, writes it under a per-instance lock and flushes. Exception writers, RX/TX byte tracing and
 * plain lines all share the same timestamp-and-id prefix from GetLogPrefix.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;

namespace Helper
{
    public class FileDebug
    {
        private string _executableFolder;
        private string _folder;
        private string _fullPathFileName;
        private string _fileName;
        /// <summary>
        /// Null until OpenFile succeeds. After Close, CanSeek on this stream turns false, which the
        /// writers treat as "do not write".
        /// </summary>
        private FileStream _fileStream;
        /// <summary>
        /// Replaced with a new object on every InitFileDebug call, so it serializes writers of this
        /// instance only.
        /// </summary>
        private object _lockFileStreamStatic;
        /// <summary>
        /// The day the currently open file is named after. CheckDayChange compares only its date
        /// part against the clock.
        /// </summary>
        private DateTime _todayDate;
        private DateTime _currentDate;
        /// <summary>
        /// Set true only after a successful open in InitFileDebug and cleared by Close.
        /// </summary>
        private bool _fileIsOpen;
        /// <summary>
        /// An empty id drops the id from the log prefix and selects plain Append mode in OpenFile.
        /// </summary>
        private string _id = "";
        
        private const string SEPARATOR = "###";

        public FileDebug(string logFolder, string fileName)
        {
            InitFileDebug(logFolder, fileName, "", true);
        }
        
        /// <summary>
        /// Can also be called again on a live instance: it closes any open stream before reopening.
        /// If OpenFile leaves no stream, it returns early, so no banner is written and the open
        /// flag is not set.
        /// </summary>
        public void InitFileDebug(string logFolder, string fileName, string id, bool initLog)
        {
            _fileName = fileName;
            _executableFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _folder = logFolder;
            _todayDate = DateTime.Now;
            _id = id;
            _lockFileStreamStatic = new object();
            _fileStream?.Close();
            OpenFile();
            if (_fileStream == null)
            {
                return;
            }
            _fileIsOpen = true;
            if (initLog)
            {
                WriteTitle("DEBUG LOG START");
                WriteLine(String.Concat("NEW DEBUG LOG INIT, APP: ", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            }
        }

        public FileDebug(string logFolder, string fileName, string id) : this(logFolder, fileName, id, true)
        {
        }
        
        public FileDebug(string logFolder, string fileName, string id, bool initLog)
        {
            InitFileDebug(logFolder, fileName, id, initLog);
        }

        /// <summary>
        /// Builds the path executable folder\log folder\&lt;yyyy-MM-dd&gt;_&lt;fileName&gt;.log.
        /// For folder "Logs" and name "comm", that is ...\Logs\&lt;day&gt;_comm.log. A missing file
        /// is first created empty with write-through and closed, so the later opens can use a mode
        /// that needs an existing file.
        /// </summary>
        private void OpenFile()
        {
            string date = String.Format("{0:yyyy-MM-dd}", _todayDate);
            _fullPathFileName = String.Concat(Path.Combine(_executableFolder, _folder), "\\", date, "_", _fileName, ".log");
            if (!File.Exists(_fullPathFileName))
            {
                Directory.CreateDirectory(Path.Combine(_executableFolder, _folder));
            }
            if (!File.Exists(_fullPathFileName))
            {
                _fileStream = File.Create(_fullPathFileName, 4096, FileOptions.WriteThrough);
                _fileStream.Close();
            }
            // If creation still left no file, the method returns without opening a write stream.
            if (!File.Exists(_fullPathFileName))
            {
                return;
            }
            if (String.IsNullOrEmpty(_id))
            {
                _fileStream = new FileStream(_fullPathFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            }
            else
            {
                // With an id, the file is opened with append-only rights and write-through. Each
                // write goes to the end of the file, and the ReadWrite share lets other holders of
                // the same file keep writing.
                _fileStream = new FileStream(_fullPathFileName, FileMode.Open, FileSystemRights.AppendData, FileShare.ReadWrite, 4096, FileOptions.WriteThrough);
            }
        }
        
        /// <summary>
        /// Flushes and closes only a stream that is still open. Calling this twice is harmless
        /// because the second call sees CanSeek false.
        /// </summary>
        public void Close()
        {
            lock (_lockFileStreamStatic)
            {
                if ((_fileStream == null ? false : _fileStream.CanSeek))
                {
                    _fileIsOpen = false;
                    _fileStream.Flush();
                    _fileStream.Close();
                }
            }
        }
        
        public bool IsFileOpen()
        {
            return _fileIsOpen;
        }
        
        /// <summary>
        /// Checks only for null, not CanSeek, because it is called right after a successful open in
        /// InitFileDebug. It also starts with a newline, so the banner stands apart from earlier
        /// content in an appended file.
        /// </summary>
        private void WriteTitle(string title)
        {
            lock (_lockFileStreamStatic)
            {
                if (_fileStream != null)
                {
                    byte[] bytes = Encoding.Default.GetBytes(String.Concat(Environment.NewLine, GetLogPrefix(), "########## ", title, " ##########", Environment.NewLine));
                    _fileStream.Write(bytes, 0, bytes.Length);
                    _fileStream.Flush();
                }
            }
        }
        
        /// <summary>
        /// Gives "yyyy-MM-dd HH:mm:ss.fff " with millisecond precision, plus "&lt;id&gt; " when an
        /// id is set. An example is "... 14:03:07.125 PUMP1 " for id PUMP1.
        /// </summary>
        public string GetLogPrefix()
        {
            if (String.IsNullOrEmpty(_id))
            {
                return String.Concat(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), " ");
            }
            return String.Concat(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), " ", _id, " ");
        }
        
        public void WriteHeader(string text)
        {
            // The day check runs before the lock is taken, so a rollover may reopen the file
            // before this header is written.
            CheckDayChange();
            lock (_lockFileStreamStatic)
            {
                if ((_fileStream == null ? false : _fileStream.CanSeek))
                {
                    byte[] bytes = Encoding.Default.GetBytes(String.Concat(GetLogPrefix(), "########## ", text, " ##########", Environment.NewLine));
                    _fileStream.Write(bytes, 0, bytes.Length);
                    _fileStream.Flush();
                }
            }
        }
        
        private string ExceptionToString(Exception e)
        {
            StringBuilder strs = new StringBuilder(1024);
            CheckDayChange();
            strs.AppendLine(e.Message);
            strs.AppendLine(e.Source);
            strs.AppendLine(e.StackTrace);
            if (e.InnerException != null)
            {
                strs.AppendLine("INNER EXCEPTION:");
                strs.AppendLine(e.InnerException.Source);
                strs.AppendLine(e.InnerException.Message);
                strs.AppendLine(e.InnerException.StackTrace);
            }
            return strs.ToString();
        }

        /// <summary>
        /// Every line of the block carries the same prefix, taken once, so the whole exception
        /// shares a single timestamp. The stack trace is multi-line, so each embedded newline is
        /// replaced by newline plus prefix. "at A\r\nat B" becomes "P at A\r\nP at B".
        /// </summary>
        public void WriteException(ref Exception ex)
        {
            string now;
            StringBuilder strs;
            CheckDayChange();
            now = GetLogPrefix();
            strs = new StringBuilder(1024);
            strs.AppendLine(String.Concat(now, "##############################################"));
            strs.AppendLine(String.Concat(now, "MESSAGE: ", ex.Message));
            strs.AppendLine(String.Concat(now, "TARGETSITE: ", ex.TargetSite?.ToString()));
            strs.AppendLine(String.Concat(now, "SOURCE: ", ex.Source));
            strs.AppendLine(String.Concat(now, (ex.StackTrace ?? String.Empty).Replace(Environment.NewLine, Environment.NewLine + now)));
            // Only the first inner exception is written, set off by a plus-sign separator; deeper
            // inner exceptions are not followed.
            if (ex.InnerException != null)
            {
                Exception inner = ex.InnerException;
                strs.AppendLine(String.Concat(now, "++++++++++++++++++++++++++++++++"));
                strs.AppendLine(String.Concat(now, "MESSAGE: ", inner.Message));
                strs.AppendLine(String.Concat(now, "TARGETSITE: ", inner.TargetSite?.ToString()));
                strs.AppendLine(String.Concat(now, "SOURCE: ", inner.Source));
                strs.AppendLine(String.Concat(now, (inner.StackTrace ?? String.Empty).Replace(Environment.NewLine, Environment.NewLine + now)));
            }
            WriteString(strs.ToString());
        }

        /// <summary>
        /// Writes a separate "ERROR on function" line first, so its timestamp can differ from the
        /// exception block that follows.
        /// </summary>
        public void WriteException(string functionName, ref Exception ex)
        {
            WriteLine(String.Concat("ERROR on function: ", functionName));
            WriteException(ref ex);
        }

        /// <summary>
        /// Same layout as the ref overload but without TARGETSITE. Lines in the inner-exception
        /// part are written without the prefix.
        /// </summary>
        public void WriteException(Exception ex)
        {
            var logText = new StringBuilder(1024);
            CheckDayChange();
            string logPrefix = GetLogPrefix();
            logText.AppendLine(logPrefix + "##############################################");
            logText.AppendLine(logPrefix + "MESSAGE: " + ex.Message);
            logText.AppendLine(logPrefix + "SOURCE: " + ex.Source);
            logText.AppendLine(logPrefix + (ex.StackTrace ?? String.Empty).Replace(Environment.NewLine, Environment.NewLine + logPrefix));
            if (ex.InnerException != null)
            {
                logText.AppendLine(logPrefix + "++++++++++++++++++++++++++++++++");
                logText.AppendLine(ex.InnerException.Message);
                logText.AppendLine(ex.InnerException.Source);
                logText.AppendLine(ex.InnerException.StackTrace);
            }
            WriteString(logText.ToString());
        }

        public void WriteException(string functionName, Exception ex)
        {
            WriteLine(String.Concat("ERROR on function: ", functionName));
            WriteException(ex);
        }

        /// <summary>
        /// Writes the text as given, with no prefix and no line ending. The exception writers rely
        /// on this because their text already carries both.
        /// </summary>
        public void WriteString(string text)
        {
            CheckDayChange();
            lock (_lockFileStreamStatic)
            {
                if ((_fileStream == null ? false : _fileStream.CanSeek))
                {
                    byte[] bytes = Encoding.Default.GetBytes(text);
                    _fileStream.Write(bytes, 0, bytes.Length);
                    _fileStream.Flush();
                }
            }
        }

        /// <summary>
        /// The text is expanded with String.Format, so literal braces in it must be doubled or
        /// Format throws.
        /// </summary>
        public void WriteLine(string format, params object[] arg0)
        {
            WriteLine(String.Format(format, arg0));
        }

        /// <summary>
        /// Ends each line with "\r\n" directly rather than Environment.NewLine.
        /// </summary>
        public void WriteLine(string text)
        {
            CheckDayChange();
            lock (_lockFileStreamStatic)
            {
                if ((_fileStream == null ? false : _fileStream.CanSeek))
                {
                    byte[] bytes = Encoding.Default.GetBytes($"{GetLogPrefix()}{text}\r\n");
                    _fileStream.Write(bytes, 0, bytes.Length);
                    _fileStream.Flush();
                }
            }
        }

        /// <summary>
        /// Received bytes are traced inline with no line ending, so consecutive calls build one
        /// running line. For example, 2, 'A' and 3 give "&lt;STX&gt;A&lt;ETX&gt;".
        /// </summary>
        public void WriteRX(int value)
        {
            string str = "";
            CheckDayChange();
            str = FormatByte(value, str, "<", ">");
            lock (_lockFileStreamStatic)
            {
                if ((_fileStream == null ? false : _fileStream.CanSeek))
                {
                    byte[] bytes = Encoding.Default.GetBytes(str);
                    _fileStream.Write(bytes, 0, bytes.Length);
                    _fileStream.Flush();
                }
            }
        }

        /// <summary>
        /// Same as WriteRX but with square brackets, so sent and received bytes can be told apart
        /// in the same line.
        /// </summary>
        public void WriteTX(int value)
        {
            string str = "";
            CheckDayChange();
            str = FormatByte(value, str, "[", "]");
            lock (_lockFileStreamStatic)
            {
                if ((_fileStream == null ? false : _fileStream.CanSeek))
                {
                    byte[] bytes = Encoding.Default.GetBytes(str);
                    _fileStream.Write(bytes, 0, bytes.Length);
                    _fileStream.Flush();
                }
            }
        }
        
        /// <summary>
        /// Each byte goes through WriteTX, so every byte takes the lock, does its own day check and
        /// flushes separately. A null array throws on Length.
        /// </summary>
        public void WriteBytesTX(byte[] values)
        {
            int num = 0;
            while (num < values.Length)
            {
                WriteTX(values[num]);
                num++;
            }
        }
        
        /// <summary>
        /// On a new day the old stream is closed and OpenFile builds the new day's path from the
        /// updated _todayDate. The notice is then written through WriteLine. Its own CheckDayChange
        /// call finds the dates equal, so it does not reopen again.
        /// </summary>
        private void CheckDayChange()
        {
            DateTime dateTime = DateTime.Now;
            // The whole date is compared, so any later day rolls over to a new file.
            if (dateTime.Date != _todayDate.Date)
            {
                lock (_lockFileStreamStatic)
                {
                    if (_fileStream != null)
                    {
                        _fileStream.Close();
                    }
                    _todayDate = dateTime;
                    OpenFile();
                }
                WriteLine(String.Format("NEW DEBUG LOG FOLDER INIT, DAY = {0:yyyy-MM-dd}", _todayDate));
            }
            _currentDate = dateTime;
        }

        /// <summary>
        /// The incoming text is always overwritten. Named control codes are wrapped in the
        /// open/close marks, for example 6 gives "[ACK]" for TX. Printable ASCII from 32 to 126 is
        /// returned bare. Any other value becomes bracketed two-digit hex, so 200 gives "[0xC8]".
        /// </summary>
        private string FormatByte(int value, string text, string open, string close)
        {
            switch (value)
            {
                case 0:
                    {
                        text = "NUL";
                        break;
                    }
                // SOH starts a new log line: a line break and fresh prefix come before the
                // bracketed mark, so each frame begins on its own timestamped line.
                case 1:
                    {
                        text = String.Format("\r\n{0}{1}SOH{2}", GetLogPrefix(), open, close);
                        return text;
                    }
                case 2:
                    {
                        text = "STX";
                        break;
                    }
                case 3:
                    {
                        text = "ETX";
                        break;
                    }
                case 4:
                    {
                        text = "EOT";
                        break;
                    }
                case 5:
                    {
                        text = "ENQ";
                        break;
                    }
                case 6:
                    {
                        text = "ACK";
                        break;
                    }
                case 10:
                    {
                        text = "LF";
                        break;
                    }
                case 13:
                    {
                        text = "CR";
                        break;
                    }
                case 21:
                    {
                        text = "NAK";
                        break;
                    }
                case 27:
                    {
                        text = "ESC";
                        break;
                    }
                case 30:
                    {
                        text = "RS";
                        break;
                    }
                case 31:
                    {
                        text = "US";
                        break;
                    }
                default:
                    {
                        if (value >= 32 && value <= 126)
                        {
                            return ((char)value).ToString();
                        }
                        // Values above 255 or below zero also land here. X2 is a minimum width, so
                        // 256 gives "0x100", and a negative int prints as its full
                        // two's-complement hex.
                        text = String.Concat("0x", value.ToString("X2"));
                        break;
                    }
            }
            return String.Concat(open, text, close);
        }
    }
}
