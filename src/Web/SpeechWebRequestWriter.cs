/*
 * Writes parts of a multipart body straight into a BinaryWriter, one part per call. Each part is
 * --boundary, its headers, a blank line, then the value or file bytes, and a trailing CRLF. The
 * string WriteParameter writes a form field, the file WriteParameter writes a form-data file
 * upload, and WriteInlineFile writes an inline file part with an optional Content-Location. This
 * class writes no closing --boundary-- line.
 */
namespace Microsoft.Speech.Tools.AppDev.Web
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Provides methods to write a single multi-part form element
    /// </summary>
    public class SpeechWebRequestWriter
    {
        /// <summary>
        /// Default buffer size for reading local file
        /// </summary>
        private const int DefaultBufferSize = 4096;

        /// <summary>
        /// Initializes a new instance of the SpeechWebRequestWriter class.
        /// </summary>
        /// <param name="writer">Writer to which the content is written</param>
        /// <param name="boundary">Boundary value separating form elements</param>
        public SpeechWebRequestWriter(BinaryWriter writer, string boundary)
        {
            this.Writer = writer;
            this.Boundary = boundary;
        }

        /// <summary>
        /// Gets the request body writer
        /// </summary>
        internal BinaryWriter Writer { get; private set; }

        /// <summary>
        /// Gets the multi-part boundary pattern
        /// </summary>
        internal string Boundary { get; private set; }

        /// <summary>
        /// Writes a UTF8 string as common content type
        /// </summary>
        /// <param name="content">content of type common</param>
        public void WriteString(string content)
        {
            // Text is converted to UTF-8 bytes with no byte order mark and written raw, since
            // BinaryWriter.Write(string) would add a length prefix.
            byte[] blob = Encoding.UTF8.GetBytes(content);
            this.Writer.Write(blob, 0, blob.Length);
        }

        /// <summary>
        /// Writes a form parameter
        /// </summary>
        /// <param name="name">name of the form element</param>
        /// <param name="value">value of the form element</param>
        public void WriteParameter(string name, string value)
        {
            // Example: boundary B, name lang and value en give --B, then Content-Disposition:
            // form-data; name="lang", a blank line, then en, each line ended with CRLF. The name
            // and value are inserted as they are.
            this.WriteString(string.Format(
                CultureInfo.InvariantCulture,
                "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                this.Boundary,
                name,
                value));
        }

        /// <summary>
        /// Writes a local file as a form parameter
        /// </summary>
        /// <param name="name">name of the form element</param>
        /// <param name="localFile">local file to be sent</param>
        /// <param name="contentType">content type of the local file</param>
        public void WriteParameter(string name, FileInfo localFile, string contentType)
        {
            if (localFile == null)
            {
                throw new NullReferenceException("localFile");
            }

            this.WriteString(string.Format(
                CultureInfo.InvariantCulture,
                "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n",
                this.Boundary,
                name,
                localFile.Name,
                contentType));
            // This blank line ends the part headers; the file bytes follow directly.
            this.WriteString("\r\n");

            // The file is opened read-only and closed once its bytes are written, even if a write
            // throws.
            using (BinaryReader fileReader = new BinaryReader(new FileStream(
                localFile.FullName, FileMode.Open, FileAccess.Read)))
            {
                byte[] blob;

                // Dump file content
                do
                {
                    // ReadBytes returns fewer than 4096 bytes near the end and an empty array at
                    // end of file, which ends the loop after a zero-length write; an empty file
                    // adds no bytes.
                    blob = fileReader.ReadBytes(DefaultBufferSize);
                    this.Writer.Write(blob);
                }
                while (blob.Length != 0);
            }

            // This CRLF after the content puts the next part's --boundary on its own line.
            this.WriteString("\r\n");
        }

        /// <summary>
        /// Writes a local file as inline content
        /// </summary>
        /// <param name="localFile">local file to be sent</param>
        /// <param name="contentType">content type of the local file</param>
        /// <param name="contentLocation">content location of the local file</param>
        public void WriteInlineFile(FileInfo localFile, string contentType, string contentLocation)
        {
            if (localFile == null)
            {
                throw new NullReferenceException("localFile");
            }

            this.WriteString(string.Format(
                CultureInfo.InvariantCulture,
                "--{0}\r\nContent-Disposition: inline; filename=\"{1}\"\r\nContent-Type: {2}\r\n",
                this.Boundary,
                localFile.Name,
                contentType));
            // The header is skipped for null, empty or whitespace-only locations.
            if (!string.IsNullOrWhiteSpace(contentLocation))
            {
                this.WriteString(string.Format(
                    CultureInfo.InvariantCulture,
                    "Content-Location: {0}\r\n",
                    contentLocation));
            }

            this.WriteString("\r\n");

            using (BinaryReader fileReader = new BinaryReader(new FileStream(
                localFile.FullName, FileMode.Open, FileAccess.Read)))
            {
                byte[] blob;

                // Dump file content
                do
                {
                    blob = fileReader.ReadBytes(DefaultBufferSize);
                    this.Writer.Write(blob);
                }
                while (blob.Length != 0);
            }

            this.WriteString("\r\n");
        }
    }
}
