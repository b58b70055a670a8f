/*
 * Sends one HTTP request to the configured web service and collects the reply through a chain of
 * asynchronous callbacks. Request marks the instance busy and builds the request in
 * CreateWebRequest. For POST it goes through RequestCallback, where a subclass writes the body,
 * then ResponseCallback and repeated ReadCallBack calls that copy the response into an in-memory
 * stream; GET goes straight to the response. Success, failure and cancel all end in
 * RequestCompleted, so callers learn the outcome only from that event. A WebRequestState, replaced
 * on each Request, carries the request, response, read buffer and collected output between
 * callbacks, and subclasses hook in through the virtual query, header, body and read methods.
 */
namespace Microsoft.Speech.Tools.AppDev.Web
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Threading;
    using Microsoft.Speech.Tools.AppDev.Configuration;

    /// <summary>
    /// Provides a reusable web request implementation.  This class is not thread safe.
    /// </summary>
    public class SpeechWebRequest
    {
        /// <summary>
        /// Default buffer size for reading web response
        /// </summary>
        private const int DefaultBufferSize = 4096;

        /// <summary>
        /// Default request timeout in milliseconds
        /// </summary>
        private const int DefaultRequestTimeout = 900000;

        /// <summary>
        /// Default multi-part boundary
        /// </summary>
        private const string DefaultBoundaryPattern = "1234-----------------------1234";

        /// <summary>
        /// Default HTTP method
        /// </summary>
        private const string DefaultRequestMethod = "POST";

        /// <summary>
        /// Web request configuration settings
        /// </summary>
        private IWebRequestConfig requestConfig;

        /// <summary>
        /// Web request timeout in milliseconds
        /// </summary>
        private int requestTimeout = DefaultRequestTimeout;

        /// <summary>
        /// Initializes a new instance of the SpeechWebRequest class.
        /// </summary>
        /// <param name="config">AppDev Tools configuration with web request data</param>
        public SpeechWebRequest(AppDevToolsProvider config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config", "config cannot be null.");
            }

            // The provider must implement IWebRequestConfig. Its Uri, Proxy and Authentication are
            // read again on every CreateWebRequest call, so later changes to the provider take
            // effect on the next request.
            this.requestConfig = config.Provider as IWebRequestConfig;
            if (this.requestConfig == null)
            {
                throw new ArgumentException("IWebProviderConfig cannot be null");
            }

            // SyncRoot guards IsBusy between Request, RequestAsyncCancel and the timeout callback.
            // The defaults make a POST with a multipart/form-data body unless a subclass changes
            // them.
            this.SyncRoot = new object();
            this.RequestMethod = DefaultRequestMethod;
            this.Boundary = DefaultBoundaryPattern;
            this.MultipartSubtype = "form-data";
        }

        /// <summary>
        /// Event raised when request completed.
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> RequestCompleted;

        /// <summary>
        /// Gets or sets a class for logging.
        /// </summary>
        public IAppDevToolsLog Logger { get; set; }

        /// <summary>
        /// Gets or sets service name for micro tail passing
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the current web request state
        /// </summary>
        protected WebRequestState RequestState { get; set; }

        /// <summary>
        /// Gets or sets the boundary for multi-part message
        /// </summary>
        protected string Boundary { get; set; }

        /// <summary>
        /// Gets or sets the multi-part subtype
        /// </summary>
        protected string MultipartSubtype { get; set; }

        /// <summary>
        /// Gets the object used to synchronize asynchronous operations.
        /// </summary>
        protected object SyncRoot { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether request is busy
        /// </summary>
        protected bool IsBusy { get; set; }

        /// <summary>
        /// Gets or sets the Http request method
        /// </summary>
        protected string RequestMethod { get; set; }

        /// <summary>
        /// Requests web content from the provider settings.
        /// </summary>
        public virtual void Request()
        {
            // Any exception here is caught and reported through RequestCompleted rather than
            // thrown to the caller. That includes the busy check below and a method other than
            // POST or GET.
            try
            {
                // Checking and setting the flag under the lock lets only one request start per
                // instance; a second call while busy gets a failed completion event instead of
                // starting.
                lock (this.SyncRoot)
                {
                    if (this.IsBusy == true)
                    {
                        throw new RecoRequestException("Another request is still in progress.");
                    }

                    this.IsBusy = true;
                }

                // CreateWebRequest also replaces RequestState, which is passed as the async state
                // so each callback reaches the same request, response and buffer.
                HttpWebRequest request = this.CreateWebRequest();

                switch (this.RequestMethod)
                {
                    case DefaultRequestMethod:
                        // POST first obtains the request stream so RequestCallback can write the
                        // body; the response is requested from there.
                        request.BeginGetRequestStream(new AsyncCallback(this.RequestCallback), this.RequestState);
                        break;
                    case "GET":
                        // GET has no body, so the response is requested directly and no timeout
                        // wait is registered for it.
                        request.BeginGetResponse(new AsyncCallback(this.ResponseCallback), this.RequestState);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception e)
            {
                this.FireRequestCompletedEvent(e, false);
            }
        }

        /// <summary>
        /// Cancels an ongoing asynchronous request.
        /// </summary>
        public virtual void RequestAsyncCancel()
        {
            // fireEvent lets the event be raised after the lock is released, so handlers do not
            // run while SyncRoot is held.
            bool fireEvent = false;

            lock (this.SyncRoot)
            {
                // If there is not an async operation in progress then nothing to cancel.
                if (this.IsBusy == true)
                {
                    this.IsBusy = false;
                    fireEvent = true;

                    // Abort stops the in-flight HTTP exchange held by the current RequestState.
                    if (this.RequestState.Request != null)
                    {
                        this.RequestState.Request.Abort();
                    }
                }
            }

            if (fireEvent == true)
            {
                this.FireRequestCompletedEvent(null, true);
            }
        }

        /// <summary>
        /// Fires an event when request is completed.
        /// </summary>
        /// <param name="exception">Completed operation exception.  Null can be used.</param>
        /// <param name="canceled">A value that is true if the asynchronous operation was canceled; otherwise false.</param>
        protected void FireRequestCompletedEvent(Exception exception, bool canceled)
        {
            // The user state is null for every event raised here. Handlers run synchronously on
            // the thread that calls this method, which for the callbacks is the thread finishing
            // that async step.
            AsyncCompletedEventArgs eventArgs = new AsyncCompletedEventArgs(exception, canceled, null);

            if (this.RequestCompleted != null)
            {
                this.RequestCompleted(this, eventArgs);
            }
        }

        /// <summary>
        /// Builds a valid Uri object (with additional query parameters if appropriate)
        /// </summary>
        /// <param name="uri">A Uri to a web service</param>
        /// <returns>A valid Uri with query strings added </returns>
        protected virtual Uri BuildQueryString(Uri uri)
        {
            // Hook that CreateWebRequest applies to the configured Uri before the request is
            // created; the base returns the Uri unchanged.
            return uri;
        }

        /// <summary>
        /// Sets additional custom headers
        /// </summary>
        /// <param name="request">HTTP request to which custom headers should be added</param>
        protected virtual void SetCustomHeaders(HttpWebRequest request)
        {
        }

        /// <summary>
        /// Writes request body
        /// </summary>
        /// <param name="writer">Binary Writer object</param>
        protected virtual void WriteRequestBody(BinaryWriter writer)
        {
        }

        /// <summary>
        /// Processes newly read bytes
        /// </summary>
        /// <param name="asyncResult">Async result object</param>
        /// <returns>Number of bytes read</returns>
        protected virtual int ProcessReadBytes(IAsyncResult asyncResult)
        {
            // An override must end the pending read itself. ReadCallBack treats the returned count
            // as the bytes read, continuing on any positive value and finishing on 0.
            WebRequestState requestState = (WebRequestState)asyncResult.AsyncState;
            int bytesRead = requestState.ResponseStream.EndRead(asyncResult);
            // The output stream is created on the first read, so it exists even for an empty body,
            // and it grows by the bytes of each chunk.
            if (requestState.OutputStream == null)
            {
                requestState.OutputStream = new MemoryStream();
            }

            if (bytesRead != 0)
            {
                requestState.OutputStream.Write(requestState.ResponseBuffer, 0, bytesRead);
            }

            return bytesRead;
        }

        /// <summary>
        /// Timeout call back function
        /// </summary>
        /// <param name="state">The first object to use for waiting</param>
        /// <param name="timedOut">A value indicating whether timeout has occured</param>
        protected virtual void TimeoutCallback(object state, bool timedOut)
        {
            // Only a real timeout cancels. The state is the SpeechWebRequest registered in
            // RequestCallback, so the cancel aborts the request and raises RequestCompleted with
            // canceled set to true.
            if (timedOut == true)
            {
                SpeechWebRequest instance = state as SpeechWebRequest;
                if (instance != null)
                {
                    instance.RequestAsyncCancel();
                }
            }
        }

        /// <summary>
        /// Clears the busy flag and reports the completion, unless the request was already
        /// cancelled (the cancel cleared the flag and reported it) or a newer request has started.
        /// </summary>
        /// <param name="requestState">State of the request that completed</param>
        /// <param name="exception">Completed operation exception.  Null can be used.</param>
        private void CompleteRequest(WebRequestState requestState, Exception exception)
        {
            lock (this.SyncRoot)
            {
                if (this.IsBusy == false || requestState != this.RequestState)
                {
                    return;
                }

                this.IsBusy = false;
            }

            this.FireRequestCompletedEvent(exception, false);
        }

        /// <summary>
        /// Callback function after Begin Request
        /// </summary>
        /// <param name="asyncResult">Status for the asynchronous request</param>
        private void RequestCallback(IAsyncResult asyncResult)
        {
            WebRequestState requestState = null;
            try
            {
                requestState = (WebRequestState)asyncResult.AsyncState;
                HttpWebRequest request = requestState.Request;

                // Write the request body
                using (Stream stream = request.EndGetRequestStream(asyncResult))
                {
                    // Disposing the writer and then the stream ends the chunked body before
                    // BeginGetResponse sends it, so WriteRequestBody must write the whole body
                    // within this call.
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        this.WriteRequestBody(writer);
                    }
                }

                // Post request, get the response
                IAsyncResult result = request.BeginGetResponse(
                    new AsyncCallback(this.ResponseCallback),
                    requestState);

                // The wait fires once, either when the response handle is signalled or when
                // requestTimeout passes (900000 ms, that is 15 minutes, by default). On timeout,
                // TimeoutCallback cancels the request.
                ThreadPool.RegisterWaitForSingleObject(
                    result.AsyncWaitHandle,
                    new WaitOrTimerCallback(this.TimeoutCallback),
                    this,
                    this.requestTimeout,
                    true);
            }
            catch (Exception e)
            {
                // Abort releases the request before the failure is reported; requestState is null
                // only when the async state cast itself failed.
                if (requestState != null)
                {
                    requestState.Request.Abort();
                }

                this.CompleteRequest(requestState, e);
            }
        }

        /// <summary>
        /// Callback function after Begin Get Response
        /// </summary>
        /// <param name="asyncResult">Status for the asynchronous request</param>
        private void ResponseCallback(IAsyncResult asyncResult)
        {
            WebRequestState requestState = null;
            try
            {
                requestState = (WebRequestState)asyncResult.AsyncState;
                HttpWebRequest request = requestState.Request;

                // Request is done, read the response
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);
                // The response and its stream are kept in the state so ReadCallBack and the error
                // paths can close them.
                requestState.Response = response;
                requestState.ResponseStream = response.GetResponseStream();

                // Reads at most DefaultBufferSize bytes into the shared ResponseBuffer, which has
                // that same size. ProcessReadBytes copies them out before the next read reuses the
                // buffer.
                requestState.ResponseStream.BeginRead(
                    requestState.ResponseBuffer, 0, SpeechWebRequest.DefaultBufferSize, new AsyncCallback(this.ReadCallBack), requestState);
            }
            catch (Exception e)
            {
                if (requestState.Response != null)
                {
                    requestState.Response.Close();
                }

                // An error status comes as a WebException that carries the error response, which
                // must be closed as well to free the connection.
                WebException webException = e as WebException;
                if (webException != null && webException.Response != null)
                {
                    webException.Response.Close();
                }

                this.CompleteRequest(requestState, e);
            }
        }

        /// <summary>
        /// Callback function after Begin Read Response
        /// </summary>
        /// <param name="asyncResult">Status for the asynchronous response</param>
        private void ReadCallBack(IAsyncResult asyncResult)
        {
            WebRequestState requestState = null;
            try
            {
                requestState = (WebRequestState)asyncResult.AsyncState;
                int bytesRead = this.ProcessReadBytes(asyncResult);
                // Reading continues chunk by chunk until a read returns 0, which marks the end of
                // the body. Example: a 10000-byte reply could arrive as 4096, 4096 and 1808 bytes,
                // followed by a read of 0 before success is reported.
                if (bytesRead > 0)
                {
                    requestState.ResponseStream.BeginRead(
                        requestState.ResponseBuffer, 0, SpeechWebRequest.DefaultBufferSize, new AsyncCallback(this.ReadCallBack), requestState);
                }
                else
                {
                    // Successfully complete data read
                    if (requestState.ResponseStream != null)
                    {
                        // Closing the response stream frees the connection; OutputStream stays
                        // open and holds the collected bytes.
                        requestState.ResponseStream.Close();
                    }

                    this.CompleteRequest(requestState, null);
                }
            }
            catch (Exception e)
            {
                if (requestState.ResponseStream != null)
                {
                    requestState.ResponseStream.Close();
                }

                this.CompleteRequest(requestState, e);
            }
        }

        /// <summary>
        /// Creates a web request used to get internal service response.
        /// </summary>
        private HttpWebRequest CreateWebRequest()
        {
            // Create web request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.BuildQueryString(this.requestConfig.Uri));
            // A new state object is made for each request, so a previous request's output,
            // response and buffer are not reused.
            this.RequestState = new WebRequestState(request);

            // Set proxy if requested
            if (this.requestConfig.Proxy != null)
            {
                // Only the proxy address is set; other WebProxy settings keep their defaults.
                WebProxy proxyServer = new WebProxy();
                proxyServer.Address = this.requestConfig.Proxy;
                request.Proxy = proxyServer;
            }

            // Setup request parameters
            request.Method = this.RequestMethod;
            // KeepAlive false closes the connection after each exchange.
            request.KeepAlive = false;
            request.Timeout = this.requestTimeout;

            if (request.Method == DefaultRequestMethod)
            {
                // Chunked sending lets the body be streamed without knowing its length first. With
                // the defaults the header reads multipart/form-data;
                // boundary=1234-----------------------1234, and the body writer must use the same
                // Boundary.
                request.SendChunked = true;
                request.ContentType = string.Format(CultureInfo.InvariantCulture, "multipart/{0}; boundary={1}", this.MultipartSubtype, this.Boundary);
            }

            // Save service name for micro tail
            if (this.requestConfig.Authentication != null)
            {
                if (!string.IsNullOrEmpty(this.ServiceName))
                {
                    // An empty ServiceName leaves the value already on the authentication object
                    // in place.
                    this.requestConfig.Authentication.ServiceName = this.ServiceName;
                }

                // Signing comes after the method, content type and proxy are set, and before
                // SetCustomHeaders adds its headers.
                this.requestConfig.Authentication.SignRequest(request);
            }

            // Sets custom headers.
            this.SetCustomHeaders(request);

            return request;
        }

        /// <summary>
        /// Record current web request state
        /// </summary>
        protected class WebRequestState
        {
            /// <summary>
            /// Initializes a new instance of the WebRequestState class.
            /// </summary>
            /// <param name="request">web request</param>
            public WebRequestState(HttpWebRequest request)
            {
                // The buffer is sized to DefaultBufferSize so every BeginRead of that length fits;
                // StartTime records local time at creation.
                this.Request = request;
                this.StartTime = DateTime.Now;
                this.ResponseBuffer = new byte[DefaultBufferSize];
            }

            /// <summary>
            /// Gets or sets results from web request
            /// </summary>
            public Stream OutputStream { get; set; }

            /// <summary>
            /// Gets or sets current HTTP web request
            /// </summary>
            public HttpWebRequest Request { get; set; }

            /// <summary>
            /// Gets or sets HTTP web response
            /// </summary>
            public HttpWebResponse Response { get; set; }

            /// <summary>
            /// Gets or sets the stream used to read responses
            /// </summary>
            public Stream ResponseStream { get; set; }

            /// <summary>
            /// Gets the response bytes
            /// </summary>
            internal byte[] ResponseBuffer { get; private set; }

            /// <summary>
            /// Gets or sets the start time of the current web request.
            /// </summary>
            protected DateTime StartTime { get; private set; }
        }
    }
}
