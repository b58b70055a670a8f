// Stand-in for the web recognition service, which these machines lack: an HttpListener on
// http://127.0.0.1:<free port>/ that parses the multipart/form-data body a SpeechWebRequest writes
// with SpeechWebRequestWriter and answers with EMMA built from it. The recognized tokens are the
// first <item> phrase of the first grammar in that request. It keeps the form fields, grammars, audio
// bytes, cookies and headers it saw so a test can check them.
namespace AppDevTools.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Xml.Linq;

    public sealed class RecoServiceStub : IDisposable
    {
        private static readonly XNamespace Emma = "http://www.w3.org/2003/04/emma";
        private static readonly XNamespace WebReco = "http://www.microsoft.com/xmlns/webreco";
        private readonly HttpListener listener = new HttpListener();

        public RecoServiceStub()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            this.Url = new Uri("http://127.0.0.1:" + port + "/");
            this.listener.Prefixes.Add(this.Url.ToString());
            this.listener.Start();
            this.listener.BeginGetContext(this.Serve, null);
        }

        public Uri Url { get; private set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
        public List<string> Grammars { get; } = new List<string>();
        public int AudioBytes { get; private set; }
        public CookieCollection Cookies { get; private set; }
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = this.listener.EndGetContext(result);
                this.listener.BeginGetContext(this.Serve, null);
            }
            catch (Exception)
            {
                return; // listener closed
            }

            this.Cookies = context.Request.Cookies;
            this.Headers.Add(context.Request.Headers);
            string boundary = context.Request.ContentType.Split("boundary=")[1];
            var grammars = new List<string>();
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            // Latin-1 keeps one char per byte, so binary audio survives the split.
            string text = Encoding.Latin1.GetString(body.ToArray());
            foreach (string part in text.Split("--" + boundary).Skip(1).Where(p => !p.StartsWith("--")))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string headers = part.Substring(0, split);
                string content = part.Substring(split + 4, part.Length - split - 6);
                string name = headers.Split("name=\"")[1].Split('"')[0];
                if (!headers.Contains("filename="))
                {
                    this.Fields[name] = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(content));
                }
                else if (headers.Contains("audio/"))
                {
                    this.AudioBytes = content.Length;
                }
                else
                {
                    grammars.Add(Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(content)));
                }
            }

            this.Grammars.AddRange(grammars);
            byte[] answer = Encoding.UTF8.GetBytes(BuildEmma(grammars).ToString());
            context.Response.ContentType = "application/emma+xml";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private static XDocument BuildEmma(List<string> grammars)
        {
            XElement item = grammars.Count == 0 ? null
                : XDocument.Parse(grammars[0]).Descendants().FirstOrDefault(e => e.Name.LocalName == "item");
            var interpretation = new XElement(Emma + "interpretation", new XAttribute("id", "interp1"),
                new XAttribute(Emma + "mode", "voice"), new XAttribute(Emma + "medium", "acoustic"));
            if (item == null)
            {
                interpretation.Add(new XAttribute(Emma + "uninterpreted", "true"));
            }
            else
            {
                // Tokens come from the first grammar's first item, and confidence is fixed at 0.9
                // whatever audio was sent. A real recognition service derives both from the audio
                // it recognizes.
                interpretation.Add(new XAttribute(Emma + "tokens", item.Value.Trim()), new XAttribute(Emma + "confidence", "0.9"));
            }

            return new XDocument(new XElement(Emma + "emma", new XAttribute("version", "1.0"),
                new XAttribute(XNamespace.Xmlns + "emma", Emma), new XAttribute(XNamespace.Xmlns + "ms", WebReco),
                new XAttribute(WebReco + "status", "OK"), interpretation));
        }
    }
}
