/*
 * Runs a web recognition request end to end, built from a configuration file. WebProvider is
 * exported through MEF under the token "web", so loading a config that names that provider type
 * yields it; its CreateInstance builds a WebRecoRequest. That request drives a nested
 * SpeechWebRequest subclass, which sends properties, grammars and audio as a multipart body and
 * collects the reply in a memory stream. Recognize turns the asynchronous request into a blocking
 * call by waiting on RequestCompleted, then moves the ready state to Finished with the error or
 * cancellation flag. The tests run it against RecoServiceStub, a listener that never answers, and
 * a closed port.
 */
namespace AppDevTools.Tests
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Microsoft.Speech.Tools.AppDev.Web;
    using Xunit;

    // The caller's part: a provider that carries the service settings and creates the request.
    [Export(typeof(ProviderConfigBase))]
    [ExportMetadata("Token", "web")]
    [ExportMetadata("Version", "1.0")]
    public class WebProvider : ProviderConfigBase, IWebRequestConfig
    {
        public AuthenticationConfigBase Authentication { get; set; }
        public Uri Proxy { get; set; }
        /// <summary>
        /// The tests assign this after loading, pointing the request at the service under test.
        /// </summary>
        public Uri Uri { get; set; }

        public override T CreateInstance<T>(AppDevToolsProvider providerConfig, IAppDevToolsLog log)
        {
            // The as cast yields null when T cannot hold a WebRecoRequest.
            return new WebRecoRequest(providerConfig) as T;
        }
    }

    public class TestAuth : AuthenticationConfigBase
    {
        public override void SignRequest(HttpWebRequest request)
        {
            // The first test expects this header to arrive as "Test reco".
            request.Headers["Authorization"] = "Test " + this.ServiceName;
        }
    }

    // The caller's recognition request: posts properties, grammars and audio, waits for the EMMA.
    public class WebRecoRequest : SpRecoRequest
    {
        private readonly Http http;
        private string response;
        /// <summary>
        /// Incremented with Interlocked on every RequestCompleted; the cancel test requires it to
        /// end at exactly one.
        /// </summary>
        public int Completions;

        public WebRecoRequest(AppDevToolsProvider config)
        {
            this.http = new Http(this, config) { ServiceName = "reco" };
            this.http.RequestCompleted += (s, e) => Interlocked.Increment(ref this.Completions);
            this.ApplyRequestInfo(config.RequestInfo);
        }

        /// <summary>
        /// Sending is reported before the HTTP request starts, so listeners see it ahead of any
        /// Receiving raised from ProcessReadBytes.
        /// </summary>
        public override void RecognizeAsynchronus() { this.ChangeReadyState(RecoRequestReadyState.Sending, null, false); this.http.Request(); }
        public override void RecognizeAsyncStop() { this.http.RequestAsyncCancel(); }
        /// <summary>
        /// Stop and cancel both just cancel the underlying HTTP request.
        /// </summary>
        public override void RecognizeAsyncCancel() { this.http.RequestAsyncCancel(); }
        public override string GetResponseText() { return this.response; }
        protected override WebRecoEmma GetEmmaResponse() { return new WebRecoEmma(this.response, VoidLogger.GetLogger()); }

        public override void Recognize()
        {
            var done = new ManualResetEventSlim();
            AsyncCompletedEventArgs result = null;
            // The handler is attached before the request starts, so even a very fast completion is
            // captured; the wait is bounded at 30 seconds.
            EventHandler<AsyncCompletedEventArgs> handler = (s, e) => { result = e; done.Set(); };
            this.http.RequestCompleted += handler;
            this.RecognizeAsynchronus();
            done.Wait(TimeSpan.FromSeconds(30));
            // Detaching matters because one request may be recognised repeatedly, as the second
            // test does; otherwise handlers would pile up.
            this.http.RequestCompleted -= handler;
            if (result.Error == null && !result.Cancelled)
            {
                // The body is decoded only on success, so after an error or cancellation the
                // previous response text is kept.
                this.response = Encoding.UTF8.GetString(((MemoryStream)this.http.Output).ToArray());
            }
            // Finished is raised in every case, carrying the error and cancelled flag that the
            // tests read from ReadyStateChanged.
            this.ChangeReadyState(RecoRequestReadyState.Finished, result.Error, result.Cancelled);
        }

        private class Http : SpeechWebRequest
        {
            private readonly WebRecoRequest owner;

            public Http(WebRecoRequest owner, AppDevToolsProvider config) : base(config) { this.owner = owner; }

            /// <summary>
            /// Recognize casts this stream to MemoryStream to read the collected reply.
            /// </summary>
            public Stream Output { get { return this.RequestState.OutputStream; } }

            protected override void SetCustomHeaders(HttpWebRequest request)
            {
                request.CookieContainer = this.owner.RequestInfo.CookieJar.CreateCookieContainer();
            }

            /// <summary>
            /// Part order is each property, each grammar as an SRGS file part, then the audio; both
            /// are read from Uri.LocalPath, so their URIs must be local files.
            /// </summary>
            protected override void WriteRequestBody(BinaryWriter writer)
            {
                var body = new SpeechWebRequestWriter(writer, this.Boundary);
                foreach (string name in this.owner.PropertySet.GetPropertyNames())
                {
                    body.WriteParameter(name, this.owner.PropertySet.GetProperty(name));
                }
                foreach (GrammarResource grammar in this.owner.GrammarResources)
                {
                    body.WriteParameter("grammar", new FileInfo(grammar.Uri.LocalPath), "application/srgs+xml");
                }
                body.WriteParameter("audio", new FileInfo(this.owner.AudioResource.Uri.LocalPath), this.owner.AudioResource.ContentType);
                // Ends the multipart body with the closing delimiter, the boundary followed by two
                // dashes.
                body.WriteString("--" + this.Boundary + "--\r\n");
            }

            protected override int ProcessReadBytes(IAsyncResult asyncResult)
            {
                // Each read of response bytes reports Receiving before the base class processes
                // it.
                this.owner.ChangeReadyState(RecoRequestReadyState.Receiving, null, false);
                return base.ProcessReadBytes(asyncResult);
            }
        }
    }

    public class WebRequestTests
    {
        /// <summary>
        /// {0} becomes the first alternative of the root rule, beside "stop", so each request can
        /// be given its own phrase.
        /// </summary>
        private const string Grammar = "<grammar xmlns='http://www.w3.org/2001/06/grammar' version='1.0' root='r'><rule id='r'><one-of><item>{0}</item><item>stop</item></one-of></rule></grammar>";

        private static SpRecoRequest CreateRequest(Uri service, out WebProvider provider, string phrase = "call home")
        {
            string config = ConfigurationTests.Write("RecoConfig.xml", @"<Configuration>
  <Provider type='web' Version='1.0' />
  <Properties>
    <Property Name='color' Value='blue' />
    <Property Name='Metrics' Value='recoLatency' />
  </Properties>
  <CookieJar><Cookie name='session' value='abc' domain='127.0.0.1' path='/' /></CookieJar>
  <GrammarSet><Grammar Ref='a.grxml' /><Grammar Ref='b.grxml' /></GrammarSet>
</Configuration>");
            // The grammars go next to the config file, which refers to them by relative name:
            // a.grxml with the chosen phrase, b.grxml with "next".
            string dir = Path.GetDirectoryName(config);
            File.WriteAllText(Path.Combine(dir, "a.grxml"), string.Format(Grammar, phrase));
            File.WriteAllText(Path.Combine(dir, "b.grxml"), string.Format(Grammar, "next"));
            string wav = Path.Combine(dir, "hello.wav");
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                // 16-bit mono 8 kHz PCM, 256 samples of silence: 556 bytes.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 512); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // The fmt chunk: size 16, PCM format 1, one channel, 8000 Hz, byte rate 16000
                // (8000 samples × 2 bytes), block align 2, 16 bits.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                // The data chunk is 512 bytes (256 samples × 2); with the 44-byte header that
                // makes 556, and the RIFF size written above, 36 + 512, is that total minus 8.
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(512); w.Write(new byte[512]);
            }

            AppDevToolsProvider appConfig = AppDevToolsProvider.Load(config);
            // The cast holds because the "web" token in the config resolves to the WebProvider
            // export.
            provider = (WebProvider)appConfig.Provider;
            provider.Uri = service;
            SpRecoRequest request = appConfig.CreateInstance<SpRecoRequest>(null);
            // Set on the request rather than in the config, so the service check on sessionid
            // shows that per-request properties are also posted.
            request.SetProperty("sessionid", "s1");
            request.SetInput(new AudioResource(new Uri(wav), null));
            return request;
        }

        [Fact]
        public void RecognizeReturnsEmmaFromTheService()
        {
            using (var service = new RecoServiceStub())
            {
                SpRecoRequest request = CreateRequest(service.Url, out WebProvider provider);
                // Authentication is assigned after the request exists but before sending, and the
                // expected header shows it still takes effect.
                provider.Authentication = new TestAuth();
                request.Recognize();
                WebRecoEmma emma = request.GetResponse();

                Assert.Equal("call home", WebRecoEmma.GetRecoResultText(emma.RecoElement));
                Assert.Equal(2, service.Grammars.Count);
                Assert.Contains("next", service.Grammars[1]);
                Assert.Equal("blue", service.Fields["color"]);
                Assert.Equal("s1", service.Fields["sessionid"]);
                Assert.Equal("abc", service.Cookies["session"].Value);
                // The whole WAV file is sent, header included: 556 bytes.
                Assert.Equal(556, service.AudioBytes);
                Assert.Equal("Test reco", service.Headers["Authorization"]);
                // With Metrics set to recoLatency in the config, the raw EMMA is expected to carry
                // the send-to-receive and send-to-finish timings.
                Assert.Contains("sdkSendToReceiveMs=", emma.RawData);
                Assert.Contains("sdkSendToFinishMs=", emma.RawData);
            }
        }

        [Fact]
        public void RequestsAreAnsweredFromTheirOwnGrammars()
        {
            using (var service = new RecoServiceStub())
            {
                SpRecoRequest request = CreateRequest(service.Url, out _);
                ReadyStateStateEventArgs finished = null;
                request.ReadyStateChanged += (s, e) => finished = e;
                request.Recognize();
                request.Recognize();

                Assert.Null(finished.Error);
                // Each Recognize posts both grammars again, so two calls make four.
                Assert.Equal(4, service.Grammars.Count);

                // A fresh request whose a.grxml holds "coffee" must get "coffee" back, which shows
                // answers follow each request's own grammars.
                SpRecoRequest coffee = CreateRequest(service.Url, out _, "coffee");
                coffee.Recognize();
                Assert.Equal("coffee", WebRecoEmma.GetRecoResultText(coffee.GetResponse().RecoElement));
            }
        }

        [Fact]
        public void CancelReportsOneCancelledCompletion()
        {
            // A service that accepts the connection but never answers.
            var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
            silent.Start();
            try
            {
                var request = (WebRecoRequest)CreateRequest(new Uri("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/"), out _);
                ReadyStateStateEventArgs finished = null;
                request.ReadyStateChanged += (s, e) => finished = e;
                var recognize = System.Threading.Tasks.Task.Run(() => request.Recognize());
                // Waits until the connection is pending, so the cancel lands in the middle of a
                // live request.
                while (!silent.Pending())
                {
                    Thread.Sleep(10);
                }

                request.RecognizeAsyncCancel();
                recognize.Wait();
                // Gives any late second completion time to arrive before the count is checked.
                Thread.Sleep(500);

                Assert.True(finished.Cancelled);
                Assert.Null(finished.Error);
                Assert.Equal(1, request.Completions);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void RecognizeWithNothingListeningReportsTheError()
        {
            Uri nothingListening;
            using (var service = new RecoServiceStub())
            {
                // The stub's port is kept and the stub disposed, so nothing listens there any
                // more.
                nothingListening = service.Url;
            }
            SpRecoRequest request = CreateRequest(nothingListening, out _);
            ReadyStateStateEventArgs finished = null;
            request.ReadyStateChanged += (s, e) => finished = e;

            // The connection failure is not thrown from Recognize; it arrives as the error on the
            // Finished state.
            request.Recognize();

            Assert.Equal(RecoRequestReadyState.Finished, finished.ReadyState);
            WebException error = Assert.IsType<WebException>(finished.Error);
            Assert.Contains("Connection refused", error.Message);
        }
    }
}
