/*
 * Abstract base for a recognition request: subclasses perform the actual recognition and supply
 * the EMMA result, while this class keeps the grammar list, the property set, the ready state and
 * the reco latency timing. Settings live in a RecoRequestPropertySet taken from the request's own
 * RecoRequestInfo, so SetProperty here and ApplyRequestInfo act on the same object. Subclasses
 * report progress through ChangeReadyState, which updates the state under a lock and then raises
 * ReadyStateChanged; when Metrics lists recoLatency, those transitions also drive a stopwatch.
 * GetResponse asks the subclass for its WebRecoEmma and writes the measured latencies into it.
 * Every log line passes through an inner logger that prefixes the session, request and log-string
 * identifiers.
 */
namespace Microsoft.Speech.Tools.AppDev 
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Base class for speech recognition requests.
    /// </summary>
    public abstract class SpRecoRequest
    {
        /// <summary>
        /// Template for formatting validation errors.
        /// </summary>
        protected const string ValidationMessageTemplate = "Parameter '{0}' has invalid value: {1}.";

        /// <summary>
        /// Stored and returned only as set; this class does not act on either value.
        /// </summary>
        private bool requestSerializedState;
        private string serializedState;

        /// <summary>
        /// Holds the enum's zero value until SetInput or a subclass calls ChangeReadyState.
        /// </summary>
        private RecoRequestReadyState readyState;

        /// <summary>
        /// Captured from requestInfo.PropertySet in the constructor, so the forwarding methods here
        /// and ApplyRequestInfo work on the same set.
        /// </summary>
        private readonly RecoRequestPropertySet propertySet;
        //An internal Logger so we can add SessionId and LogString to the log messages.
        private RecoRequestLogger logger;

        /// <summary>
        /// Keeps track of whether grammars have been overriden.
        /// </summary>
        private bool grammarsSetThroughRecoRequest;
        
        /// <summary>
        /// Uri to GrammarResource mapping.
        /// </summary>
        private HybridDictionary grammarUriMappings = new HybridDictionary();

        /// <summary>
        /// Synchronization object.
        /// </summary>
        private object syncRoot = new object();

        /// <summary>
        /// Recognition request info.
        /// </summary>
        private readonly RecoRequestInfo requestInfo = new RecoRequestInfo();

        /// <summary>
        /// Created on the first transition at or after Sending while recoLatency is requested, and
        /// never replaced, so an instance times only its first send.
        /// </summary>
        private Stopwatch recoLatencyStopWatch;
        /// <summary>
        /// Both stay 0 until captured, and 0 is also the test that allows the capture, so each is
        /// written at most once unless the elapsed time itself is 0 ms.
        /// </summary>
        private long recoLatencySendingToReceivingMs;
        private long recoLatencySendingToFinishedMs;


        #region Public functions and properties

        /// <summary>
        /// Initializes the recognition request.
        /// </summary>
        public SpRecoRequest()
        {
            // The logger keeps this instance and reads PropertySet only when a message is logged;
            // requestInfo is already built by its field initializer, so its PropertySet can be
            // taken here.
            this.GrammarResources = new List<GrammarResource>();
            this.logger = new RecoRequestLogger(this);
            this.propertySet = this.requestInfo.PropertySet;
        }

        public void ApplyRequestInfo(RecoRequestInfo other)
        {
            // Merges the other info first. Only when it carries active grammars is the whole
            // grammar list replaced with them; a null or empty list leaves the current grammars in
            // place.
            this.requestInfo.ApplyRequestInfo(other);
            //If there are active grammar, then they would have been overriden.
            if (other.ActiveGrammars != null && other.ActiveGrammars.Count > 0)
            {
                this.UnloadAllGrammars();
                foreach (GrammarResource grammarResource in other.ActiveGrammars)
                {
                    // A repeated Uri within other.ActiveGrammars throws ArgumentException from
                    // InternalLoadGrammar after the earlier grammars are loaded and before the
                    // flag below is set.
                    this.InternalLoadGrammar(grammarResource);
                }
                //If any active grammars have been set through the recognition request, then the end 
                //user does not have any control over loading grammars.
                this.grammarsSetThroughRecoRequest = true;
            }
        }

        public void SetProperty(string propName, string value)
        {
            this.propertySet.SetProperty(propName, value);
        }

        public string GetProperty(string propName)
        {
            return this.propertySet.GetProperty(propName);
        }

        public void ResetProperty(string propName)
        {
            this.propertySet.ResetProperty(propName);
        }


        /// <summary>
        /// Overwrites both attribute keys; passing null stores a null entry for that key.
        /// </summary>
        public virtual void RequestRecognizerUpdate(string requiredRecognizerAttributes, string optionalRecognizerAttributes)
        {
            this.propertySet.RequiredAttributes = requiredRecognizerAttributes;
            this.propertySet.OptionalAttributes = optionalRecognizerAttributes;
        }


        /// <summary>
        /// Delegates to the property set, so this reads 1 while no count has been set.
        /// </summary>
        public int MaxAlternates
        {
            get { return this.propertySet.MaxAlternates; }
            set { this.propertySet.MaxAlternates = value; }
        }


        /// <summary>
        /// ReadyStateChanged event notifies the recognition caller, such as the RemoteSpeechClient, that the state of the object being 
        /// retrieved (usually a grammar) has changed.
        /// </summary>
        public event EventHandler<ReadyStateStateEventArgs> ReadyStateChanged;

        /// <summary>
        /// Gets or sets the current state of the recognition request. Many ways of triggering recognition requests like 
        /// asynchronous request are non-blocking to the calling thread. The calling thread can monitor the state of the recognition
        /// request object using ReadyState instead of adding its own synchronization. Reco requests implementations should 
        /// notify by raising an OnReadyChange event whenever a state transitions.
        /// </summary>
        /// <seealso cref="RecoRequestReadyState"/>
        public RecoRequestReadyState ReadyState
        {
            get { return this.readyState; }
            protected set { this.readyState = value; }
        }

        public virtual string SerializedState
        {
            get
            {
                return this.serializedState;
            }
            set
            {
                this.serializedState = value;
            }
        }

        public bool RequestSerializedState
        {
            get
            {
                return this.requestSerializedState;
            }
            set
            {
                this.requestSerializedState = value;
            }
        }

        /// <summary>
        /// When the current grammars came from ApplyRequestInfo, the first user load clears them
        /// and resets the flag, so the user's grammar replaces them rather than joining them; later
        /// loads append.
        /// </summary>
        public virtual void LoadGrammar(GrammarResource grammar)
        {
            //If at some point, grammars are unloaded, then they will need to be set again.
            //If previously grammars were set through the request then the end user
            //can set grammars again. Otherwise the end user cannot set grammars again.
            if (this.grammarsSetThroughRecoRequest)
            {
                this.UnloadAllGrammars();
                this.grammarsSetThroughRecoRequest = false;
            }
            this.InternalLoadGrammar(grammar);
        }

        /// <summary>
        /// A grammar with a Uri is indexed in GrammarUriMappings so a second grammar with an equal
        /// Uri is rejected. Grammars without a Uri skip that check, so any number of them can be
        /// added.
        /// </summary>
        private void InternalLoadGrammar(GrammarResource grammar)
        {
            if (grammar.Uri != null)
            {
                if (this.GrammarUriMappings.Contains(grammar.Uri))
                {
                    throw new ArgumentException("Duplicate Grammar Resource");
                }
                this.GrammarUriMappings.Add(grammar.Uri, grammar);
                this.GrammarResources.Add(grammar);
            }
            else
            {
                this.GrammarResources.Add(grammar);
            }
        }

        public int GrammarCount
        {
            get { return GrammarResources.Count; }
        }

        public abstract void RecognizeAsynchronus();

        public abstract void RecognizeAsyncStop();

        public abstract void RecognizeAsyncCancel();

        public abstract void Recognize();

        public abstract string GetResponseText();

        /// <summary>
        /// The subclass builds the EMMA in GetEmmaResponse, then latency attributes are added when
        /// recoLatency is requested; a null response is returned unchanged.
        /// </summary>
        public WebRecoEmma GetResponse()
        {
            WebRecoEmma response = this.GetEmmaResponse();
            this.InjectMetrics(ref response);
            return response;
        }

        //Sub-classes should use this as they need to keep the SerializedState and ReadyState in sync.
        protected void ChangeReadyState(RecoRequestReadyState newState, Exception exception, bool canceled)
        {
            bool fireEvent = false;
            lock (SyncRoot)
            {
                if (this.ReadyState != newState)
                {
                    this.ReadyState = newState;
                    fireEvent = true;
                }
            }
            if (fireEvent)
            {
                FireReadyStateChangedEvent(newState, exception, canceled);
            }
        }

        /// <summary>
        /// Updates latency timing, logs the new state and raises ReadyStateChanged. Unlike
        /// ChangeReadyState, it neither changes ReadyState nor skips repeats, so calling it
        /// directly can report the same state twice.
        /// </summary>
        protected void FireReadyStateChangedEvent(RecoRequestReadyState newState, Exception exception, bool canceled)
        {
            // Timing runs only when Metrics lists recoLatency. Each check compares the new state
            // against an enum member with >=, so it relies on the declared order of
            // RecoRequestReadyState. Each elapsed value is captured only while its field is still
            // 0, so later transitions keep the first reading.
            if (this.HasMetric(RecoRequestPropertySet.SpMetricsRecoLatency))
            {
                // start the stopwatch when the request has been sent 
                if (newState >= RecoRequestReadyState.Sending && this.recoLatencyStopWatch == null)
                {
                    this.recoLatencyStopWatch = new Stopwatch();
                    this.recoLatencyStopWatch.Start();
                }
                // received reco result, stop "sending/request sent" - "receiving" stopwatch, get the current Elapsed time
                if (newState >= RecoRequestReadyState.Receiving && this.recoLatencyStopWatch != null && this.recoLatencySendingToReceivingMs == 0)
                {
                    this.recoLatencySendingToReceivingMs = this.recoLatencyStopWatch.ElapsedMilliseconds;
                }

                // if reach a final state, stop the stopwatch for "sending/request sent" - "finished" interval
                if (newState >= RecoRequestReadyState.Finished &&
                    this.recoLatencyStopWatch != null && this.recoLatencySendingToFinishedMs == 0)
                {
                    //finished
                    this.recoLatencySendingToFinishedMs = this.recoLatencyStopWatch.ElapsedMilliseconds;
                    this.recoLatencyStopWatch.Stop();
                }
            }
            // Goes through Logger, so the line carries the session, request and log-string
            // prefixes when they are set.
            this.Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Ready state has been changed to {0}.", Enum.GetName(newState.GetType(), newState)), LogSeverity.VerboseProgress, null);
            ReadyStateStateEventArgs e = new ReadyStateStateEventArgs(newState, exception, canceled, null);
            if (this.ReadyStateChanged != null)
            {
                this.ReadyStateChanged(this, e);
            }
        }

        protected bool IsBusy
        {
            get
            {
                return (RecoRequestReadyState.Sending == this.ReadyState || RecoRequestReadyState.Receiving == this.ReadyState);
            }
        }


        protected abstract WebRecoEmma GetEmmaResponse();

        //An internal Logger which is used by sub-classes to log messages
        public virtual IAppDevToolsLog Logger
        {
            get { return logger; }
            set { logger.Logger = value; }
        }

        #endregion

        #region Protected properties

        /// <summary>
        /// Keyed by Uri. In this class it serves to detect duplicates, and it is cleared together
        /// with GrammarResources so the two stay in step.
        /// </summary>
        protected HybridDictionary GrammarUriMappings
        {
            get { return grammarUriMappings; }
        }

        protected object SyncRoot
        {
            get { return syncRoot; }
        }
        protected RecoRequestPropertySet PropertySet
        {
            get { return this.propertySet; }
        }

        protected RecoRequestInfo RequestInfo
        {
            get { return this.requestInfo; }
        }

        protected AudioResource AudioResource { get; set; }
        protected List<GrammarResource> GrammarResources { get; set; }
        #endregion

        #region Internal class
        /// <summary>
        /// Each message gets the non-empty session id, request id and log string prefixed in that
        /// order, each as name:[value] followed by two spaces, and extended info is dropped.
        /// Example: with SessionId s1 and message hello the output is sessionid:[s1]  hello.
        /// </summary>
        internal class RecoRequestLogger : AppDevToolsLogger
        {
            private SpRecoRequest recoRequest;

            internal RecoRequestLogger(SpRecoRequest recoRequest)
            {
                if (recoRequest == null)
                {
                    throw new ArgumentNullException("spRecoRequest");
                }

                this.recoRequest = recoRequest;
            }

            // Another layer of logger
            public IAppDevToolsLog Logger { get; set; }

            public override void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo)
            {
                if (Logger == null)
                {
                    return;
                }

                if (this.recoRequest.PropertySet == null)
                {
                    Logger.LogMessage(message, level, null);
                    return;
                }

                StringBuilder sbMessage = new StringBuilder();

                string sessionId = this.recoRequest.PropertySet.SessionId;
                if (!String.IsNullOrEmpty(sessionId))
                {
                    sbMessage.Append("sessionid:[");
                    sbMessage.Append(sessionId);
                    sbMessage.Append("]  ");
                }

                string requestId = this.recoRequest.PropertySet.RequestId;
                if (!String.IsNullOrEmpty(requestId))
                {
                    sbMessage.Append("requestid:[");
                    sbMessage.Append(requestId);
                    sbMessage.Append("]  ");
                }

                string logString = this.recoRequest.PropertySet.LogString;
                if (!String.IsNullOrEmpty(logString))
                {
                    sbMessage.Append("logstring:[");
                    sbMessage.Append(logString);
                    sbMessage.Append("]  ");
                }

                sbMessage.Append(message);

                Logger.LogMessage(sbMessage.ToString(), level, null);
            }
        }
        #endregion

        /// <summary>
        /// Turns the latency string from GetMetricValues into name/value pairs and adds each pair
        /// as an attribute on the recoLatency element. Example:
        /// sdkSendToReceiveMs=120;sdkSendToFinishMs=450 gives the attributes
        /// sdkSendToReceiveMs="120" and sdkSendToFinishMs="450".
        /// </summary>
        public void InjectMetrics(ref WebRecoEmma webRecoEmma)
        {
            if (webRecoEmma != null && HasMetric(RecoRequestPropertySet.SpMetricsRecoLatency))
            {
                // recoLatency "sdkSendToReceiveMs=...;sdkSendToFinishMs=..."
                string latencyResult = this.GetMetricValues(RecoRequestPropertySet.SpMetricsRecoLatency);
                string[] latencyKeyValPair = latencyResult.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string keyval in latencyKeyValPair)
                {
                    string[] metric = keyval.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    // inject into webRecoEmma's EmmaElement
                    webRecoEmma.InjectMetric(RecoRequestPropertySet.SpMetricsRecoLatency, metric[0], metric[1]);
                }
            }
        }

        /// <summary>
        /// Splits Metrics on semicolons, dropping empty pieces, and needs an exact, case-sensitive
        /// match of a whole entry. Example: "foo;recoLatency" matches recoLatency, while
        /// "recolatency" or " recoLatency" with a leading space do not.
        /// </summary>
        public bool HasMetric(string metricOption)
        {
            bool hasMetric = false;
            if (!string.IsNullOrWhiteSpace(propertySet.Metrics))
            {
                List<string> metricsInList = 
                    new List<string>(propertySet.Metrics.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries));
                hasMetric = metricsInList.Contains(metricOption);
            }
            return hasMetric;
        }

        /// <summary>
        /// Only recoLatency is supported, and it always gives two pairs, for example
        /// sdkSendToReceiveMs=0;sdkSendToFinishMs=0 before any timing was captured. Any other
        /// option is logged and yields an empty string.
        /// </summary>
        public string GetMetricValues(string metricOption)
        {
            StringBuilder metricInfo = new StringBuilder();
            if (metricOption != null && metricOption == RecoRequestPropertySet.SpMetricsRecoLatency)
            {
                metricInfo.Append(String.Format("sdkSendToReceiveMs={0};", this.recoLatencySendingToReceivingMs.ToString(NumberFormatInfo.InvariantInfo)));
                metricInfo.Append(String.Format("sdkSendToFinishMs={0}", this.recoLatencySendingToFinishedMs.ToString(NumberFormatInfo.InvariantInfo)));
            }
            else
            {
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Property '{0}' does not support option '{1}'.",
                RecoRequestPropertySet.SpPropMetrics, metricOption), LogSeverity.VerboseProgress, null);
            }

            return metricInfo.ToString();
        }

        /// <summary>
        /// Returns NaN instead of a negative value when end precedes start; equal times give 0.
        /// </summary>
        private double GetLatencyInMs(DateTime start, DateTime end)
        {
            TimeSpan latencySpan = new TimeSpan(end.Ticks - start.Ticks);
            double latency = latencySpan.TotalMilliseconds;
            if (latency < 0)
            {
                latency = double.NaN;
            }
            return latency;
        }

        /// <summary>
        /// Clears the list and the Uri index together, so a Uri removed here can be loaded again.
        /// </summary>
        private void UnloadAllGrammars()
        {
            GrammarResources.Clear();
            GrammarUriMappings.Clear();
        }

        /// <summary>
        /// A null audio moves the request to Uninitialized and any other value to Initialized; ReadyStateChanged
        /// is raised only if the state actually changes.
        /// </summary>
        public virtual void SetInput(AudioResource audio)
        {
            this.AudioResource = audio;
            this.ChangeReadyState(audio == null ? RecoRequestReadyState.Uninitialized : RecoRequestReadyState.Initialized, null, false);
        }
    }
}
