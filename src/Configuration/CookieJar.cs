/*
 * Holds the cookies loaded from a cookie-jar configuration and turns them into a CookieContainer.
 * ApplyCookieJar merges another jar into this one. An empty jar simply adopts the other jar's
 * list, and both jars are flagged as sharing it. The first later merge into a shared list copies
 * it before changing anything, so the other jar keeps its own contents. A merged cookie replaces
 * any existing cookie with the same name, domain, path and secure flag.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Rest Web Service <see cref="CookieJar"/> configuration file.
    /// </summary>
    public sealed class CookieJar : ConfigurationFile {
        #region Constants and Fields

        // Per RFC 2109, per domain number of cookies need not be limited to as low as 20.
        private const int TotalNumberOfCookies = 1000;
        /// <summary>
        /// Equal to the total limit, so a single domain may fill the whole container.
        /// </summary>
        private const int PerDomainNumberOfCookies = 1000;

        // Per rfc 2109, size of a single cookie should not exceed 4096 bytes.
        private const int MaxCookieSize = 4096;

        #endregion

        /// <summary>
        /// Gets or sets the list of cookies in the jar.
        /// </summary>

        [Option("Cookie")]
        public IList<Cookie> Cookies { get; set; }

        #region Public Methods

        /// <summary>
        /// Creates an instance of <see cref="CookieContainer"/>.
        /// </summary>
        /// <returns><see cref="CookieContainer"/> loaded with cookies from this <see cref="CookieJar"/>.</returns>

        public CookieContainer CreateCookieContainer() {
            // Returns null rather than an empty container when there are no cookies.
            if (this.Cookies == null || this.Cookies.Count == 0) {
                return null;
            }

            CookieContainer container = new CookieContainer(TotalNumberOfCookies, PerDomainNumberOfCookies, MaxCookieSize);
            foreach (Cookie cookie in this.Cookies) {
                // Cookies without a domain are skipped because CookieContainer.Add needs a domain
                // to file a cookie under. They remain in Cookies.
                if (!string.IsNullOrEmpty(cookie.Domain)) {
                    container.Add(cookie.ClrCookie);
                }
            }

            return container;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// True while Cookies is the same list object as another jar's list. It is set on both jars
        /// when one adopts the other's list.
        /// </summary>
        private bool isShared;

        internal void ApplyCookieJar(CookieJar cookieJar) {
            if (cookieJar == null || cookieJar.Cookies == null || cookieJar.Cookies.Count == 0) {
                return;
            }

            // This jar has nothing of its own, so it takes the other list object itself instead of
            // copying it.
            if (this.Cookies == null || this.Cookies.Count == 0) {
                this.Cookies = cookieJar.Cookies;
                this.isShared = true;
                cookieJar.isShared = true;
                return;
            }

            // Copies the shared list into a fresh private list before merging, so the other jar's
            // list is not modified by the merge below.
            if (this.isShared) {
                var old = this.Cookies;
                this.Cookies = new List<Cookie>();
                this.ApplyCookies(old);
                this.isShared = false;
            }

            this.ApplyCookies(cookieJar.Cookies);
        }

        /// <summary>
        /// For each incoming cookie, removes every existing entry that matches it on name and
        /// domain (ignoring case), path (case-sensitive) and Secure, then appends the incoming
        /// cookie. Later cookies therefore win, and the incoming ones keep their order at the end
        /// of the list.
        /// </summary>
        private void ApplyCookies(IList<Cookie> otherCookies) {
            foreach (var otherCookie in otherCookies) {                
                for (int i = 0; i < this.Cookies.Count; i++) {
                    Cookie existingCookie = this.Cookies[i];

                    if (this.AreEqual(existingCookie.Name, otherCookie.Name, ignoreCase: true) &&
                        this.AreEqual(existingCookie.Domain, otherCookie.Domain, ignoreCase: true) &&
                        this.AreEqual(existingCookie.Path, otherCookie.Path, ignoreCase: false) &&
                        existingCookie.Secure == otherCookie.Secure) {
                        this.Cookies.RemoveAt(i);
                        // Steps back so that the element shifted into slot i is also checked.
                        i--;
                    }
                }

                this.Cookies.Add(otherCookie);
            }
        }

        /// <summary>
        /// Ordinal comparison. Two nulls compare equal, while a null and a non-null value do not.
        /// </summary>
        private bool AreEqual(string value1, string value2, bool ignoreCase) {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return String.Compare(value1, value2, comparison) == 0;
        }

        #endregion
    }
}
