namespace Microsoft.Speech.Tools.AppDev.Web
{
    using System;
    using Microsoft.Speech.Tools.AppDev.Configuration;

    /// <summary>
    /// Interface for configuration objects used for web requests.
    /// </summary>
    public interface IWebRequestConfig
    {
        /// <summary>
        /// Gets or sets the authentication configuration used for web requests.
        /// </summary>
        AuthenticationConfigBase Authentication { get; set; }

        /// <summary>
        /// Gets or sets the proxy server for web requests.
        /// </summary>
        Uri Proxy { get; set; }

        /// <summary>
        /// Gets or sets the base uri for web requests.
        /// </summary>
        Uri Uri { get; set; }
    }
}
