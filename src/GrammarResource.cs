/*
 * Describes one grammar used in a recognition request: its URI, an optional location, its content
 * type, and whether it is active and with what weight. Activation and weight are linked. Turning a
 * grammar off sets its weight to 0, turning it back on resets the weight to 1, and setting a
 * weight on an inactive grammar throws. Equality and hashing cover all of these values, and URIs
 * are compared by their string form.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Speech.Tools.AppDev
{
    public class GrammarResource
    {
        private Uri uri; // grammar uri.
        private Uri location; // destination where the http server will stream the grammar to the client, may be null for non http scheme urls.
        private GrammarContentType contentType;

        /// <summary>
        /// Unknown or any other unlisted content type gives an empty string rather than an error.
        /// </summary>
        public static string GetMimeType(GrammarContentType contentType)
        {
            switch (contentType)
            {
                case GrammarContentType.SRGS:
                    return "application/srgs+xml";

                case GrammarContentType.CFG:
                    return "application/x-microsoft-cfg-grammar";

                case GrammarContentType.PLS:
                    return "application/pls+xml";

                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// A grammar built this way has a null Location.
        /// </summary>
        public GrammarResource(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            this.uri = uri;
        }

        /// <summary>
        /// Both URIs are required here; use the single-argument constructor when there is no
        /// location.
        /// </summary>
        public GrammarResource(Uri uri, Uri location)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            this.uri = uri;
            this.location = location;
        }

        public Uri Uri
        {
            get
            {
                return this.uri;
            }
        }

        // If an http uri like http://localhost:8886/grammars?appId=app.id&activeGrammarName=http://localhost:1234 is passed in, 
        // we'll serve up the http://localhost:1234 file using the content server
        public Uri Location
        {
            get
            {
                return this.location;
            }
        }

        /// <summary>
        /// Grammars start active with weight 1.
        /// </summary>
        private bool isActive = true;
        public bool IsActive
        {
            get
            {
                return this.isActive;
            }

            set
            {
                // The weight changes only on a real transition. Setting the same value again
                // leaves the weight as it is.
                bool oldVal = isActive;
                this.isActive = value;

                if (oldVal == true && isActive == false)
                {
                    weight = 0.0f;
                }
                else if (oldVal == false && isActive == true)
                {
                    // Reactivation always restores 1, so a custom weight set before deactivation
                    // is lost.
                    weight = 1.0f;
                }
            }
        }

        private float weight = 1.0f;
        public float GrammarWeight
        {
            get
            {
                return this.weight;
            }

            set
            {
                // Keeps weight 0 for inactive grammars. The value itself is not range-checked.
                if (!this.isActive)
                {
                    throw new RecoRequestException("Illegal to set the weight of an inactive grammar");
                }

                this.weight = value;
            }
        }

        public GrammarContentType ContentType
        {
            get
            {
                return this.contentType;
            }

            set
            {
                this.contentType = value;
            }
        }

        public static bool operator ==(GrammarResource g1, GrammarResource g2)
        {
            // Covers the same instance and two null references.
            if (ReferenceEquals(g1, g2))
            {
                return true;
            }

            // Only one side can be null here, which makes them unequal. `g2 == null` calls this
            // operator again, and the ReferenceEquals check above settles it. URIs and locations
            // are compared by ordinal string text. A location that is null on only one side makes
            // the grammars unequal.
            if (ReferenceEquals(g1, null) || g2 == null ||
                !g1.Uri.ToString().Equals(g2.Uri.ToString(), StringComparison.Ordinal)||
                 g1.IsActive != g2.IsActive ||
                 g1.ContentType != g2.ContentType ||
                 g1.GrammarWeight != g2.GrammarWeight ||
                (g1.Location != null && g2.Location != null && 
                  (!g1.Location.ToString().Equals(g2.Location.ToString(), StringComparison.Ordinal)) ||
                  (g1.Location == null && g2.Location != null) || (g1.Location != null && g2.Location == null))
                )
            {
                return false;
            }

            return true;
        }
        
        public static bool operator !=(GrammarResource g1, GrammarResource g2)
        {
            return !(g1 == g2);
        }

        /// <summary>
        /// This method calls the equality operator.
        /// </summary>
        /// <param name="obj">The object to be compared</param>
        /// <returns>True if the two GrammarResource objects are equal, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            // A non-GrammarResource argument becomes null and so compares as unequal.
            return this == obj as GrammarResource;
        }

        /// <summary>
        /// This methdos calculates the hashcode of all the members in this class.
        /// </summary>
        /// <returns>The hashcode of this instance.</returns>
        public override int GetHashCode()
        {
            // Each step computes (hash * 31) ^ next. Example for one step: if the running hash is
            // 1 and the next part hashes to 1, then 31 ^ 1 gives 30.
            int hashCode = this.Uri.ToString().GetHashCode();
            hashCode = hashCode * 31 ^ this.IsActive.GetHashCode();
            hashCode = hashCode * 31 ^ this.ContentType.GetHashCode();
            hashCode = hashCode * 31 ^ this.GrammarWeight.GetHashCode();

            // A null location adds nothing, which matches equality treating two null locations as
            // equal.
            if (this.Location != null)
            {
                hashCode = hashCode * 31 ^ this.Location.ToString().GetHashCode();
            }

            return hashCode;
        }
    }
}
