/*
 * Writes a UTF-8 text log file to the current working directory, named after the local time it was
 * created. Common file-system failures during creation are caught and turned into a Status message
 * with IsReady false, and after that all writes are ignored. Callers check IsReady and Status
 * instead of catching exceptions.
 */
using System;
using System.IO;
using System.Text;

namespace SPWarmUp
{
    internal class TextFileLog : IDisposable
    {
        private bool _ready = false;
        public TextFileLog()
        {
            // The name has one-second resolution in year_month_day_hour_minute_second order.
            // File.Create overwrites an existing file with the same name.
            _fileName = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".log";
            _filePath = Directory.GetCurrentDirectory();
            _fullPathAndFile = Path.Combine(_filePath, _fileName);

            try
            {
                _fileStream = File.Create(_fullPathAndFile, 4096, FileOptions.None);
                _textWriter = new StreamWriter(_fileStream, Encoding.UTF8);

                _status = "Log file ready";
                _ready = true;
            }
            catch (UnauthorizedAccessException)
            {
                _status = "Cannot create log, access denied";
            }
            catch (PathTooLongException)
            {
                _status = "Cannot create log, path too long";
            }
            catch (DirectoryNotFoundException)
            {
                _status = "Cannot create log, could not write to " + _filePath;
            }
            catch (IOException)
            {
                _status = "Cannot create log, I/O request failed";
            }
            catch (NotSupportedException)
            {
                _status = "Cannot create log, creating files not supported";
            }
        } // public TextFileLog()

        public void Write(string text)
        {
            // Does nothing when the log is not ready or has been disposed, and for null or empty
            // text.
            if (!_ready || string.IsNullOrEmpty(text))
                return;

            _textWriter.Write(text);
        } // public void Write(String text)

        public void WriteLine(string text)
        {
            if (!_ready || string.IsNullOrEmpty(text))
                return;

            _textWriter.WriteLine(text);
        } // public void WriteLine(String text)

        /// <summary>
        /// The writer is disposed before the stream so its buffered text is flushed first. Nulling
        /// the fields and clearing _ready makes repeated calls harmless and turns later writes into
        /// no-ops.
        /// </summary>
        public void Dispose()
        {
            using (_textWriter) { }
            _textWriter = null;

            using (_fileStream) { }
            _fileStream = null;

            _ready = false;
        }

        private string _filePath;
        private string _fileName;
        private string _fullPathAndFile;

        private FileStream _fileStream;
        private TextWriter _textWriter;

        private string _status;
        public string Status
        {
            get
            {
                return _status;
            }
        }

        public bool IsReady
        {
            get
            {
                return _ready;
            }
        }

        public string FullPathAndFile
        {
            get
            {
                return _fullPathAndFile;
            }
        }
    }
}
