namespace Microsoft.Speech.Tools.AppDev.Web
{
    using System.Net;

    /// <summary>
    /// Interface for authenticating web requests.
    /// </summary>
    public interface IAuthenticationProvider
    {
        /// <summary>
        /// Gets or sets the service name.
        /// </summary>
        string ServiceName { get; set; }

        /// <summary>
        /// Signs the web request.
        /// </summary>
        /// <param name="request">Web request to sign.</param>
        void SignRequest(HttpWebRequest request);
    }
}
