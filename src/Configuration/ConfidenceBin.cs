namespace Microsoft.Speech.Tools.AppDev.Configuration {
    
    /// <summary>
    /// A value object with a single confidence bin metric.
    /// </summary>
    public class ConfidenceBin {

        /// <summary>
        /// Confidence threshold value in percent.
        /// </summary>
        public string Threshold { get; set; }

        /// <summary>
        /// Number of correct recognition results.
        /// </summary>
        public int Correct { get; set; }

        /// <summary>
        /// Number of incorrect recognition results.
        /// </summary>
        public int Incorrect { get; set; }

        /// <summary>
        /// Cumulative percent of recognition results where result is accepted and correct.
        /// </summary>
        /// <value>The decimal ratio of the result accepted and correct to all the recognition results.</value>
        public double CA_all { get; set; }
        
        /// <summary>
        /// Cumulative percent of recognition results where result is accepted and incorrect.
        /// </summary>
        /// <value>The decimal ratio of the result accepted and incorrect to all the recognition results.</value>
        public double FA_all { get; set; }
        
        /// <summary>
        /// Cumulative percent of recognition results where result is rejected and incorrect.
        /// </summary>
        /// <value>The decimal ratio of the result rejected and incorrect to all the recognition results.</value>
        public double CR_all { get; set; }
        
        /// <summary>
        /// Cumulative percent of recognition results where result is rejected and correct.
        /// </summary>
        /// <value>The decimal ratio of the result rejected and correct to all the recognition results.</value>
        public double FR_all { get; set; }
        
        /// <summary>
        /// Percent of recognition results where result is accepted and correct.
        /// </summary>
        /// <value>The decimal ratio of the result accepted and correct to all the recognition results.</value>
        public double CA_in { get; set; }
        
        /// <summary>
        /// Percent of recognition results where result is accepted and incorrect.
        /// </summary>
        /// <value>The decimal ratio of the result accepted and incorrect to all the recognition results.</value>
        public double FA_in { get; set; }
        
        /// <summary>
        /// Percent of recognition results where result is rejected and correct in grammar.
        /// </summary>
        /// <value>The decimal ratio of the result rejected and correct in grammar to all the recognition results.</value>
        public double FR_in { get; set; }
        
        /// <summary>
        /// Percent of recognition results where result is rejected and correct out of grammar.
        /// </summary>
        /// <value>The decimal ratio of the result rejected and correct out of grammar to all the recognition results.</value>
        public double CR_out { get; set; }
        
        /// <summary>
        /// Percent of recognition results where result is accepted and incorrect out of grammar.
        /// </summary>
        /// <value>The decimal ratio of the result accepted and incorrect out of grammar to all the recognition results.</value>
        public double FA_out { get; set; }

        /// <summary>
        /// Number of recognition results where result is accepted and correct.
        /// </summary>
        public int CA_in_count { get; set; }
        
        /// <summary>
        /// Number of recognition results where result is accepted and incorrect.
        /// </summary>
        public int FA_in_count { get; set; }
        
        /// <summary>
        /// Number of recognition results where result is rejected and correct in grammar.
        /// </summary>
        public int FR_in_count { get; set; }
        
        /// <summary>
        /// Number of recognition results where result is rejected and correct out of grammar.
        /// </summary>
        public int CR_out_count { get; set; }
        
        /// <summary>
        /// Number of recognition results where result is accepted and incorrect out of grammar.
        /// </summary>
        public int FA_out_count { get; set; }
    }

}
