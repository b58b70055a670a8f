/*
 * Base for authentication providers selected by the scheme attribute; each subclass signs outgoing
 * HttpWebRequest objects in SignRequest.
 */
using System.Net;

namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public abstract class AuthenticationConfigBase : ConfigurationFile, Microsoft.Speech.Tools.AppDev.Web.IAuthenticationProvider
    {
        public const string CategoryName = "scheme";

        [Option(XmlFormType.XmlAttribute, CategoryName)]
        public string Scheme { get; set; }

        public string ServiceName { get; set; }

        public abstract void SignRequest(HttpWebRequest request);
    }
}
