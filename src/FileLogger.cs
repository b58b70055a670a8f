/*
 * Writes log entries as single tab-separated lines to a file that stays open, exclusively, for the
 * logger's lifetime. The public Create opens or appends to a given path. The private parameterless
 * constructor instead creates a new file in the user's local application data folder, adding
 * "(2)", "(3)" and so on until a name is free. Each entry is built in full, written under a lock
 * and flushed straight away. Dispose closes the stream.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Globalization;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Logger that stores result to file.  The file written to is either the full path name
    /// given on creation or a new uniquely named file in the local application data folder.
    /// </summary>
    public class FileLogger : AppDevToolsLogger, IDisposable
    {
        private const string RegKey = @"Software\Microsoft\Speech Platform SDK\Tools";
        private const string RegValue = "EnableDiagnosticLogging";

        private const string LogDirectory = @"Microsoft Speech Platform SDK\Tools";
        /// <summary>
        /// File names use local time, while message timestamps use UTC with milliseconds.
        /// </summary>
        private const string DateFormatForFileName = @"yyyy-MM-dd_HH-mm-ss";
        private const string DateFormatForMessage = @"yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// HRESULT reported when a file already exists.
        /// </summary>
        private const int FileExistsHResult = unchecked((int)0x80070050);
        /// <summary>
        /// Resolved once by reflection, including non-public members, and used to recognize the
        /// file-exists error.
        /// </summary>
        private static PropertyInfo hresultProperty = GetHResultProperty();

        /// <summary>
        /// Opened with FileShare.None, so other handles cannot open the file while this logger has
        /// it.
        /// </summary>
        private FileStream fileStream;
        private StreamWriter writer;

        /// <summary>
        /// Create a logger at the given location
        /// </summary>
        /// <param name="filePath">The file path to which the logger should write</param>
        /// <returns>A FileLogger instance</returns>
        public static FileLogger Create(string filePath)
        {
            // Only null is rejected here; other invalid paths fail in the FileStream constructor.
            if (filePath == null)
            {
                throw new ArgumentException("filePath cannot be null");
            }

            return new FileLogger(filePath);
        }

        /// <summary>
        /// The only way to reach the unique-file branch, since Create never passes null.
        /// </summary>
        private FileLogger()
            : this(null)
        {
        }

        /// <summary>
        /// Serializes writes so that lines from concurrent callers do not interleave.
        /// </summary>
        private readonly object syncLock = new object();
        private FileLogger(string filePath)
        {
            if (filePath == null)
            {
                fileStream = CreateUniqueFile();
            }
            else
            {
                // Append creates the file if it is missing and otherwise adds to its end.
                fileStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None);
            }

            // The writer shares the stream that Dispose closes.
            writer = new StreamWriter(fileStream);
        }

        private static FileStream CreateUniqueFile()
        {
            // The log folder is created under the current user's local application data if it does
            // not exist yet.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string directoryPath = Path.Combine(localAppData, LogDirectory);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Example: the first try is "tool_<time>.log", the second "tool_<time>(2).log", then
            // "(3)". Each try recomputes the time, so the timestamp part can move on between
            // tries.
            int suffix = 1;
            while (true)
            {
                string suffixText = (suffix == 1) ? String.Empty : "(" + suffix.ToString() + ")";
                suffix++;
                // The file name starts with the running program's file name without its extension.
                string fileName = String.Format(
                    CultureInfo.InvariantCulture,
                    "{0}_{1}{2}.log",
                    Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]),
                    System.DateTime.Now.ToString(DateFormatForFileName),
                    suffixText);
                try
                {
                    string filePath = Path.Combine(directoryPath, fileName);

                    // Note the use of CreateNew to ensure that there is truly no file with this
                    // name (in case of race conditions).
                    return new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException ex)
                {
                    // Only the file-exists HRESULT leads to another try with the next suffix; any
                    // other IOException is rethrown.
                    int hresult = (int)hresultProperty.GetValue(ex, null);
                    if (hresult != FileExistsHResult)
                    {
                        // If the error was anything other than an existing file, we should throw.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Line layout: UTC time, level, source URI, line, position, message, exception text,
        /// separated by tabs. Absent parts leave empty columns.
        /// </summary>
        public override void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(System.DateTime.UtcNow.ToString(DateFormatForMessage)).Append('\t');
            sb.Append(level).Append('\t');

            if (extendedInfo == null)
            {
                // Three tabs stand for the empty source, line and position columns, so the message
                // column stays in the same place as when extendedInfo is given.
                sb.Append("\t\t\t");
            }
            else
            {
                if (extendedInfo.SourceUri != null)
                {
                    sb.Append(extendedInfo.SourceUri);
                }
                sb.Append('\t');
                // A zero line number or position is treated as unknown and left blank.
                if (extendedInfo.LineNumber != 0)
                {
                    sb.Append(extendedInfo.LineNumber);
                }
                sb.Append('\t');
                if (extendedInfo.LinePosition != 0)
                {
                    sb.Append(extendedInfo.LinePosition);
                }
                sb.Append('\t');
            }

            if (message == null)
            {
                // If there is neither a message nor extended.
                message = extendedInfo == null ? "<null>" : extendedInfo.ToString();
            }

            // Escaping keeps every entry on one line and stops tabs in the message from shifting
            // columns.
            EscapeAndAppend(sb, message);

            // This separator is always written, so entries without an exception end in an empty
            // last column.
            sb.Append('\t');

            // ExtendedInfo may contain exception.
            if (extendedInfo != null && extendedInfo.Exception != null)
            {
                EscapeAndAppend(sb, extendedInfo.Exception.ToString());
            }

            // Do the write.
            lock (this.syncLock)
            {
                // The entry is written and flushed while the lock is held, so each entry reaches
                // the file whole before the next writer proceeds.
                writer.WriteLine(sb.ToString());

                // In case of system failure, we don't want to miss any logging.
                writer.Flush();
                fileStream.Flush();
            }
        }

        private void EscapeAndAppend(StringBuilder sb, string message)
        {
            // Backslash is escaped as well, so a literal backslash-n in a message ("\\n") stays
            // distinct from an escaped newline ("\n").
            foreach (char c in message)
            {
                switch (c)
                {
                    case '\n':
                        sb.Append(@"\n");
                        break;

                    case '\r':
                        sb.Append(@"\r");
                        break;

                    case '\t':
                        sb.Append(@"\t");
                        break;

                    case '\\':
                        sb.Append(@"\\");
                        break;

                    default:
                        sb.Append(c);
                        break;
                }
            }
        }

        private static PropertyInfo GetHResultProperty()
        {
            return typeof(Exception).GetProperty(
                "HResult",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        public override void LogExceptionWithStackTrace(Exception exn)
        {
            if (exn != null)
            {
                // The full exception text, stack trace included, goes into the message column at
                // CriticalError level, with no extended info.
                LogMessage(exn.ToString(), LogSeverity.CriticalError, null);
            }
        }

        /// <summary>
        /// Safe to call more than once: the stream is cleared after closing. Logging after Dispose
        /// fails because writer is null.
        /// </summary>
        public void Dispose()
        {
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
                writer = null;
            }
        }
    }
}
