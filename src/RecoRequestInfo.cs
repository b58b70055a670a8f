/*
 * Holds the settings of one recognition request: named properties, cookies, active grammars,
 * per-dialog grammar states, analysis options and the server-assigned id. The default constructor
 * fills every container with an empty instance, and the internal constructor replaces only those
 * for which a non-null value is given. ApplyRequestInfo merges another request's properties and
 * cookies into this one and replaces the grammar list with a copy. Equality and hashing look only
 * at the property set and the ordered grammar list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Speech.Tools.AppDev.Configuration;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// This class is used to carry around recognition request specifications. The instance of the
    /// class is constructed by the AppSpecification class and delivered to a range of different activities
    /// inside this assembly.
    /// </summary>
    public class RecoRequestInfo
    {
        #region Constructor
        /// <summary>
        /// Default constructor.
        /// </summary>
        public RecoRequestInfo()
        {
            // Callers can rely on PropertySet, CookieJar, DialogStates and ActiveGrammars being
            // non-null after construction.
            this.PropertySet = new RecoRequestPropertySet();
            this.CookieJar = new CookieJar();
            // The cookie list is created explicitly so that a new jar starts with an empty list
            // rather than null.
            this.CookieJar.Cookies = new List<Cookie>();
            this.DialogStates = new Dictionary<string, GrammarState>();
            this.ActiveGrammars = new List<GrammarResource>();
        }

        /// <summary>
        /// Constructor with initial values.
        /// </summary>
        /// <param name="propertySet">Property set.</param>
        /// <param name="cookieJar">Cookie jar.</param>
        /// <param name="activeGrammars">Active grammars.</param>
        /// <param name="analysisOutput">Analysis output.</param>
        internal RecoRequestInfo(
            RecoRequestPropertySet propertySet,
            CookieJar cookieJar,
            IList<GrammarResource> activeGrammars,
            AnalysisOptions analysisOutput)
            : this()
        {
            // Null arguments keep the empty defaults set by the chained constructor instead of
            // clearing them.
            if (propertySet != null)
            {
                this.PropertySet = propertySet;
            }

            if (cookieJar != null)
            {
                this.CookieJar = cookieJar;
            }

            if (activeGrammars != null)
            {
                this.ActiveGrammars = activeGrammars;
            }

            // Stored as given, so AnalysisOptions can be null.
            this.AnalysisOptions = analysisOutput;
        }
        #endregion

        #region Public properties.
        /// <summary>
        /// Gets or sets the Id for the recognition request returned from the recognition server.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets the RecoPropertySet which is a collection of named properties that are later delivered to the media
        /// as either HTTP form fields or as SR named properties (SRPROP_).
        /// </summary>
        public RecoRequestPropertySet PropertySet { get; private set; }

        /// <summary>
        /// Gets or sets a cookie jar used to keep track of cookies, which is a wrapper class for the,
        /// otherwise collapsible, CookieContainer class.
        /// </summary>
        public CookieJar CookieJar { get; set; }

        /// <summary>
        /// Gets or sets a list of active grammars.
        /// </summary>
        public IList<GrammarResource> ActiveGrammars { get; set; }

        /// <summary>
        /// Gets the storage area for the dialog states for various dialog parts.
        /// </summary>
        public IDictionary<string, GrammarState> DialogStates { get; private set; }

        /// <summary>
        /// Gets or sets the analysis output options.
        /// </summary>
        public AnalysisOptions AnalysisOptions { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Applies the property set, cookies and active grammars of another request info to this one.
        /// </summary>
        /// <param name="requestInfo">Apply changes specified in requestInfo.</param>
        public void ApplyRequestInfo(RecoRequestInfo requestInfo)
        {
            // A null source leaves this request unchanged.
            if (requestInfo == null)
            {
                return;
            }
            
            // Properties and cookies are merged through their own apply methods, while the grammar
            // list below is replaced outright.
            this.PropertySet.ApplyPropertySet(requestInfo.PropertySet);
            this.CookieJar.ApplyCookieJar(requestInfo.CookieJar);
            if (requestInfo.ActiveGrammars != null)
            {
                // Copying into a new list keeps later changes to the source request's grammar list
                // from showing up here.
                List<GrammarResource> grammars = new List<GrammarResource>();
                grammars.AddRange(requestInfo.ActiveGrammars);
                this.ActiveGrammars = grammars;
            }
        }

        /// <summary>
        /// Equals operator.
        /// </summary>
        /// <param name="r1">A RecoRequestInfo</param>
        /// <param name="r2">Another RecoRequestInfo</param>
        /// <returns>True if all of the fields of both RecoRequestInfo objects are equals</returns>
        public static bool operator ==(RecoRequestInfo r1, RecoRequestInfo r2)
        {
            // Also covers two null references.
            if (ReferenceEquals(r1, r2))
            {
                return true;
            }

            if (ReferenceEquals(r1, null) || ReferenceEquals(r2, null))
            {
                return false;
            }

            // PropertySet is compared with RecoRequestPropertySet's != operator. Id, cookies,
            // dialog states and analysis options play no part in equality.
            if (r1.GrammarCount != r2.GrammarCount ||
                r1.PropertySet != r2.PropertySet)
            {
                return false;
            }

            // Grammars are compared pairwise in order, so [A, B] and [B, A] are unequal.
            for (int i = 0; i < r1.GrammarCount; i++)
            {
                if (r1.ActiveGrammars[i] != r2.ActiveGrammars[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Not equals operator.
        /// </summary>
        /// <param name="r1">A RecoRequestInfo</param>
        /// <param name="r2">Another RecoRequestInfo</param>
        /// <returns>True if all of the fields of both RecoRequestInfo objects are not equal</returns>
        public static bool operator !=(RecoRequestInfo r1, RecoRequestInfo r2)
        {
            return !(r1 == r2);
        }


        /// <summary>
        /// A non-RecoRequestInfo argument becomes null and so compares as unequal.
        /// </summary>
        override public bool Equals(Object obj)
        {
            return (this == obj as RecoRequestInfo);
        }


        override public int GetHashCode()
        {
            // Combines the same fields that equality uses: the property set first, then each
            // grammar in list order.
            int hashCode = PropertySet.GetHashCode();

            // Each step computes (hash * 31) ^ grammar hash, so the grammar order changes the
            // result just as it does for equality.
            for (int i = 0; i < GrammarCount; i++)
            {
                hashCode = hashCode * 31 ^ ActiveGrammars[i].GetHashCode();
            }

            return hashCode;
        }

        /// <summary>
        /// Gets the number of active grammars.
        /// </summary>
        /// <returns>The number of initialized grammars in the ActiveGrammars property</returns>
        private int GrammarCount
        {
            get
            {
                // ActiveGrammars has a public setter and can be set to null; it then counts as an
                // empty list, so equality and hashing treat it like an empty list.
                if (this.ActiveGrammars == null)
                {
                    return 0;
                }

                return this.ActiveGrammars.Count;
            }
        }
        #endregion
    }
}
