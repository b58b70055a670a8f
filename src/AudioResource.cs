/*
 * Describes one piece of audio in one of three forms: a URI, an open stream with a file name, or
 * plain text used in place of audio. Each constructor sets only the fields for its form and leaves
 * the others null. The content type defaults to audio/wav, except in the text form, which always
 * uses text/plain. A static parser also splits a line of text into DlpWordFormat entries.
 * ParseTextIntoDlpWordFormats walks the characters as a small state machine and passes each
 * finished entry to AddToDlpWordFormatList, which turns empty fields into null or fills them from
 * another field.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    
    /// <summary>
    /// Audio resource on Uris.
    /// </summary>
    public class AudioResource
    {
        /// <summary>
        /// Formats for Audio
        /// </summary>
        public const string AudioFormatMuLaw = "audio/basic";

        /// <summary>
        /// ALaw format for Audio
        /// </summary>
        public const string AudioFormatALaw = "audio/x-alaw-basic";

        /// <summary>
        /// Wav Xwav format for Audio
        /// </summary>
        public const string AudioFormatXWav = "audio/x-wav";

        /// <summary>
        /// Wav format for Audio
        /// </summary>
        public const string AudioFormatWav = "audio/wav";

        /// <summary>
        /// Emulation format for Audio
        /// </summary>
        public const string AudioFormatEmulation = "text/plain";

        /// <summary>
        /// Value of Uri.
        /// </summary>
        private Uri uri;

        /// <summary>
        /// Value of Text.
        /// </summary>
        private string text;

        /// <summary>
        /// Value of content type.
        /// </summary>
        private string contentType;

        /// <summary>
        /// Value of file name.
        /// </summary>
        private string fileName;

        /// <summary>
        /// Value of stream.
        /// </summary>
        private Stream stream;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioResource" /> class.
        /// </summary>
        /// <param name="uri">Uri of the resource.</param>
        /// <param name="contentType">Type of the content.</param>
        public AudioResource(Uri uri, string contentType)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("Audio URI cannot be null.");
            }

            this.uri = uri;
            this.contentType = contentType;

            // Only null is replaced by audio/wav; an empty or unknown content type string is kept
            // as given.
            if (contentType == null)
            {
                this.contentType = AudioResource.AudioFormatWav;
            }

            this.fileName = Path.GetFileName(this.uri.ToString());
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioResource" /> class.
        /// </summary>
        /// <param name="stream">Stream of the resource.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="fileName">Name of the file.</param>
        public AudioResource(Stream stream, string contentType, string fileName)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("Audio Stream cannot be null.");
            }

            this.stream = stream;
            this.contentType = contentType;
            this.fileName = fileName;

            if (contentType == null)
            {
                this.contentType = AudioResource.AudioFormatWav;
            }

            // A missing file name becomes an empty string, so FileName is never null in the stream
            // form. The stream is stored as given and is not read, repositioned or disposed here.
            if (this.fileName == null)
            {
                this.fileName = string.Empty;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioResource" /> class.
        /// </summary>
        /// <param name="text">Text for the resource.</param>
        public AudioResource(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text cannot be null.");
            }

            this.text = text;
            // The text form leaves Uri, Stream and FileName null.
            this.contentType = AudioResource.AudioFormatEmulation;
        }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>The URI.</value>
        public Uri Uri
        {
            get
            {
                return this.uri;
            }
        }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <value>The stream.</value>
        public Stream Stream
        {
            get
            {
                return this.stream;
            }
        }

        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text
        {
            get
            {
                return this.text;
            }
        }

        /// <summary>
        /// Gets the content type.
        /// </summary>
        /// <value>The content type.</value>
        public string ContentType
        {
            get
            {
                return this.contentType;
            }
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }
        
        /// <summary>
        /// Class to hold DLP Word Information
        /// </summary>
        public class DlpWordFormat
        {
            /// <summary>
            /// Gets or sets the DislpayForm.
            /// </summary>
            public string DisplayForm { get; set; }

            /// <summary>
            /// Gets or sets the LexicalForm.
            /// </summary>
            public string LexicalForm { get; set; }

            /// <summary>
            /// Gets or sets the Pronunciation.
            /// </summary>
            public string Pronunciation { get; set; }
        }

        /// <summary>
        /// Parses the DLP text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>List of parsed text objects.</returns>
        public static List<DlpWordFormat> ParseTextIntoDlpWordFormats(string text)
        {
            List<DlpWordFormat> dlpWordFormats = new List<DlpWordFormat>();

            StringBuilder word = new StringBuilder();
            StringBuilder displayForm = new StringBuilder();
            StringBuilder lexicalForm = new StringBuilder();
            StringBuilder pronunciation = new StringBuilder();

            // These flags are the parser's state. inWord is set while a plain word is being
            // collected, and inBrackets while an entry that began with '/' is being read. Inside
            // such an entry, one of the three field flags at a time says which buffer receives the
            // next character.
            bool inWord = false;
            bool inBrackets = false;
            bool inDisplayForm = false;
            bool inLexicalForm = false;
            bool inPhonemes = false;

            // text must not be null, since its Length is read directly. An empty or
            // whitespace-only string returns an empty list.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                // Inside an entry whitespace ends nothing; only ';' closes it. Fields are split on
                // '/': the first field goes to displayForm, the second to lexicalForm, and the rest,
                // including any further '/' characters, to pronunciation.
                if (inBrackets)
                {
                    if (c == ';')
                    {
                        // The first field is passed as the display argument, the second as the
                        // lexicon and the third as the pronunciation. For example, "/hello/HELLO/h
                        // eh l ow;" gives DisplayForm "hello", LexicalForm "HELLO" and
                        // Pronunciation "h eh l ow".
                        AddToDlpWordFormatList(dlpWordFormats, displayForm.ToString(), lexicalForm.ToString(), pronunciation.ToString());

                        inLexicalForm = false;
                        inDisplayForm = false;
                        inPhonemes = false;
                        inBrackets = false;

                        // Clearing all three buffers keeps text from one entry out of the next. A
                        // non-whitespace character right after ';' starts a new word or entry at
                        // once.
                        displayForm.Length = lexicalForm.Length = pronunciation.Length = 0;
                    }
                    else if (inDisplayForm)
                    {
                        if (c == '/')
                        {
                            inDisplayForm = false;
                            inLexicalForm = true;
                        }
                        else
                        {
                            displayForm.Append(c);
                        }
                    }
                    else if (inLexicalForm)
                    {
                        if (c == '/')
                        {
                            inLexicalForm = false;
                            inPhonemes = true;
                        }
                        else
                        {
                            lexicalForm.Append(c);
                        }
                    }
                    else if (inPhonemes)
                    {
                        pronunciation.Append(c);
                    }
                    else
                    {
                        // '/' at start of text designates dynamic DlpWord
                        inDisplayForm = true;
                        displayForm.Append(c);
                    }
                }
                else if (inWord)
                {
                    // A plain word ends only at whitespace and is stored with only LexicalForm
                    // set, so "hi there" gives two entries, hi and there, with null DisplayForm
                    // and Pronunciation. A '/' or ';' inside a word is an ordinary character, so
                    // "a/b" is one word.
                    if (char.IsWhiteSpace(c))
                    {
                        // Normal unannotated word
                        AddToDlpWordFormatList(dlpWordFormats, null, word.ToString(), null);
                        word.Length = 0;
                        inWord = false;
                    }
                    else
                    {
                        word.Append(c);
                    }
                }
                else if (!char.IsWhiteSpace(c))
                {
                    // Only a '/' at the start of a token opens an annotated entry. The slash
                    // itself is not stored, and the display-form flag routes the following
                    // characters into the first field buffer, displayForm.
                    if (c == '/')
                    {
                        inBrackets = true;
                        inDisplayForm = true;
                    }
                    else
                    {
                        inWord = true;
                        word.Append(c);
                    }
                }
            }

            // Text that ends inside an entry without a ';' still produces that entry from
            // whichever fields were filled. A final word with no trailing whitespace is also
            // added.
            if (inBrackets)
            {
                AddToDlpWordFormatList(dlpWordFormats, displayForm.ToString(), lexicalForm.ToString(), pronunciation.ToString());
            }
            else if (inWord)
            {
                // Normal unannotated word
                AddToDlpWordFormatList(dlpWordFormats, null, word.ToString(), null);
            }

            return dlpWordFormats;
        }

        /// <summary>
        /// Adds to DLP word format list.
        /// </summary>
        /// <param name="dlpWordFormats">The Dlp word format.</param>
        /// <param name="display">The display form.</param>
        /// <param name="lexicon">The lexicon form.</param>
        /// <param name="pron">The pronunciation.</param>
        private static void AddToDlpWordFormatList(List<DlpWordFormat> dlpWordFormats, string display, string lexicon, string pron)
        {
            // The order matters here: the lexical form falls back to the display form before an
            // empty display form is turned into null. "/hi;" gives both DisplayForm and
            // LexicalForm hi, "//LEX;" gives DisplayForm null and LexicalForm LEX, and "/;" gives
            // DisplayForm null and an empty LexicalForm.
            lexicon = string.IsNullOrEmpty(lexicon) ? display : lexicon;
            display = string.IsNullOrEmpty(display) ? null : display;

            if (string.IsNullOrEmpty(pron))
            {
                // An empty pronunciation becomes null, so a missing pronunciation always reads as
                // null.
                pron = null;
            }

            dlpWordFormats.Add(new DlpWordFormat { DisplayForm = display, LexicalForm = lexicon, Pronunciation = pron });
        }
    }
}
