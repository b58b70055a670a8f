/*
 * Groups the grammar resources that are active under one state id. Add appends to an internal
 * list, and ActiveGrammars exposes that same list object rather than a copy. Changes made through
 * either one are therefore visible through both.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System.Collections.Generic;

    /// <summary>
    /// Represents a GrammarState configuration object.
    /// </summary>
    public class GrammarState {
        #region Constructors and Destructors

        /// <summary>
        ///   Initializes a new instance of the <see cref = "GrammarState" /> class. 
        ///   Constructor
        /// </summary>
        public GrammarState(string id) {
            // Id can only be set here, so it stays fixed for the life of the state.
            this.Id = id;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///   Gets the ID of this state.
        /// </summary>
        public string Id { get; private set; }

        #endregion

        #region Fields
        
        /// <summary>
        /// Starts empty, so ActiveGrammars is never null.
        /// </summary>
        private List<GrammarResource> grammars = new List<GrammarResource>();

        #endregion

        /// <summary>
        /// Adds one or more grammar resources to the given state.
        /// </summary>
        /// <param name="grammarResources">The grammar resources to add.</param>
        public void Add(params GrammarResource[] grammarResources) {
            // Appends in call order and keeps duplicates. Calling Add with no arguments adds
            // nothing.
            this.grammars.AddRange(grammarResources);
        }

        /// <summary>
        /// Gets the list of grammars that are active for this state.
        /// </summary>
        public IList<GrammarResource> ActiveGrammars { get { return this.grammars; } }
    }
}
