/*
 * Measures how far recognizer output is from a reference transcript as counts of inserted, deleted
 * and substituted tokens, at word or character level. Both inputs are split into tokens, then
 * FindBestPath runs a lowest-cost-first search over (reference index, recognizer index) grid
 * points. AddPath costs each step with the instance's penalties and keeps a cost-sorted queue of
 * Path nodes. The first node taken that reaches the end of both token arrays is returned; its
 * counts fill a WordError, and GetDifferences walks its PreviousNode chain backwards to list the
 * differing tokens. Penalties are fixed at construction from AnalysisOptions or from defaults.
 */
namespace Microsoft.Speech.Tools.AppDev.GrammarTuning
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Microsoft.Speech.Tools.AppDev.Configuration;

    /// <summary>
    /// Computes the word error rate for a given transcript and recognizer results.
    /// </summary>
    public class WordErrorRateHelper
    {
        /// <summary>
        /// Empty separator list, which makes Split break a phrase on whitespace.
        /// </summary>
        private static readonly char[] EmptyCharList = new char[0];

        #region Defaults for substitution, insertion and deletion penalties
        /// <summary>
        /// Default substitution penalty to use, when not provided by user.
        /// </summary>
        private const double DefaultSubstitutionPenalty = 4.0;

        /// <summary>
        /// Default insertion penalty to use, when not provided by user.
        /// </summary>
        private const double DefaultInsertionPenalty = 3.0;

        /// <summary>
        /// Default deletion penalty to use, when not provided by user.
        /// </summary>
        private const double DefaultDeletionPenalty = 3.0;
        #endregion

        /// <summary>
        /// The substitution penalty specified by the user
        /// </summary>
        private double substitutionPenalty;

        /// <summary>
        /// The insertion penalty specified by the user
        /// </summary>
        private double insertionPenalty;

        /// <summary>
        /// The deletion penalty specified by the user
        /// </summary>
        private double deletionPenalty;

        /// <summary>
        /// Compares word-by-word path for the shortest path to determine Levenshtein distance.
        /// The default sort order is link penalty with the least sum of deletion, insertion and substitution errors
        /// followed by the longest path
        /// </summary>
        private static PathComparer pathComparer = new PathComparer();
        
        /// <summary>
        /// Initializes a new instance of the WordErrorRateHelper class. Initializes all penalties to
        /// default values or to optional analysis settings values.
        /// </summary>
        public WordErrorRateHelper(AnalysisOptions analysisOptions)
        {
            // Each penalty is taken from its option when set and otherwise from its own default,
            // so one option can be overridden alone; a null options object uses all three
            // defaults.
            if (analysisOptions == null)
            {
                // With the defaults a substitution (4) is cheaper than a deletion plus an
                // insertion (3 + 3 = 6), so a wrong word is counted as one substitution rather
                // than two errors.
                this.substitutionPenalty = DefaultSubstitutionPenalty;
                this.insertionPenalty = DefaultInsertionPenalty;
                this.deletionPenalty = DefaultDeletionPenalty;
            }
            else
            {
                this.substitutionPenalty = analysisOptions.SubstitutionPenalty.HasValue
                                                        ? analysisOptions.SubstitutionPenalty.Value
                                                        : DefaultSubstitutionPenalty;
                this.insertionPenalty = analysisOptions.InsertionPenalty.HasValue
                                                        ? analysisOptions.InsertionPenalty.Value
                                                        : DefaultInsertionPenalty;
                this.deletionPenalty = analysisOptions.DeletionPenalty.HasValue
                                                        ? analysisOptions.DeletionPenalty.Value
                                                        : DefaultDeletionPenalty;
            }
        }

        /// <summary>
        /// Computes the word error rate between the reference transcript and the most
        /// likely SR result
        /// </summary>
        /// <param name="transcript">Reference transcript</param>
        /// <param name="recoResultText">Recognizer result</param>
        /// <returns>WordError object containing the word error rate data</returns>
        public WordError GetWordError(string transcript, string recoResultText)
        {
            // Both strings are tokenized the same way before alignment; null gives no tokens, so a
            // null result against three transcript words yields three deletions.
            string[] referenceWords = this.GetWords(transcript);
            string[] recoWords = this.GetWords(recoResultText);
            Path solutionPath = this.FindBestPath(referenceWords, recoWords);

            // WordCount is the number of reference tokens; e.g. "call home now" against "call
            // phone" gives 3 words, 1 substitution and 1 deletion, for a cost of 7.
            WordError wordError = new WordError()
            {
                WordCount = referenceWords.Length,
                Insertions = solutionPath.Insertions,
                Deletions = solutionPath.Deletions,
                Substitutions = solutionPath.Substitutions
            };

            return wordError;
        }

        /// <summary>
        /// Computes the character error rate between the reference transcript and the most
        /// likely SR result
        /// </summary>
        /// <param name="transcript">Reference transcript</param>
        /// <param name="recoResultText">Recognizer result</param>
        /// <returns>WordError object containing the character error rate data</returns>
        public WordError GetCharacterError(string transcript, string recoResultText)
        {
            // Tokens are single letters or digits, or whole surrogate pairs, so spaces and
            // punctuation never count as character errors.
            string[] referenceChars = this.GetCharacters(transcript);
            string[] recoChars = this.GetCharacters(recoResultText);
            Path solutionPath = this.FindBestPath(referenceChars, recoChars);

            WordError wordError = new WordError()
            {
                WordCount = referenceChars.Length,
                Insertions = solutionPath.Insertions,
                Deletions = solutionPath.Deletions,
                Substitutions = solutionPath.Substitutions
            };

            return wordError;
        }

        /// <summary>
        /// Gets a string of word insertions, deletions and substitutions. These are break down to
        /// three separate lists corresponding to the type of the error.
        /// </summary>
        /// <param name="referencePhrase">Reference phrase (transcript).</param>
        /// <param name="actualPhrase">Actual phrase (SR result).</param>
        /// <param name="insertions">Insertion strings.</param>
        /// <param name="deletions">Deletion strings.</param>
        /// <param name="substitutions">Substitution strings.</param>
        public void GetDifferences(
            string referencePhrase,
            string actualPhrase,
            out List<string> insertions,
            out List<string> deletions,
            out List<string> substitutions)
        {
            insertions = new List<string>();
            deletions = new List<string>();
            substitutions = new List<string>();
            string[] referenceWords = this.GetWords(referencePhrase);
            string[] recoWords = this.GetWords(actualPhrase);
            Path solutionPath = this.FindBestPath(referenceWords, recoWords);

            // The walk runs from the end node back to the root, so each entry is inserted at the
            // front to leave the lists in phrase order.
            while (solutionPath != null)
            {
                switch (solutionPath.TransitionType)
                {
                    case TransitionType.Insertion:
                        // Node indices count the tokens already consumed, so the token that
                        // produced this step sits one position earlier.
                        insertions.Insert(0, recoWords[solutionPath.RecoIndex - 1]);
                        break;
                    case TransitionType.Deletion:
                        deletions.Insert(0, referenceWords[solutionPath.ReferenceIndex - 1]);
                        break;
                    case TransitionType.Substitution:
                        // Substitutions are written as the reference word, then the recognized
                        // word, e.g. "home->phone".
                        string substitution = string.Format(
                            CultureInfo.InvariantCulture,
                            "{0}->{1}",
                            referenceWords[solutionPath.ReferenceIndex - 1],
                            recoWords[solutionPath.RecoIndex - 1]);
                        substitutions.Insert(0, substitution);
                        break;
                    // Matching pairs and the root carry TransitionType None, because the copy
                    // constructor does not copy the type, so they add nothing to any list.
                    default:
                        break;
                }

                solutionPath = solutionPath.PreviousNode;
            }
        }

        /// <summary>
        /// Breaks a phrase into words.
        /// </summary>
        /// <param name="phrase">The phrase to break.</param>
        /// <returns>Words.</returns>
        public string[] GetWords(string phrase)
        {
            if (phrase == null)
            {
                return new string[0];
            }

            // An empty separator list makes Split break on whitespace, and RemoveEmptyEntries
            // drops the gaps left by repeated spaces, so "  call  home " gives [call, home].
            return phrase.Split(EmptyCharList, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Breaks a phrase into characters.
        /// </summary>
        /// <param name="phrase">The phrase to break.</param>
        /// <returns>Characters.</returns>
        public string[] GetCharacters(string phrase)
        {
            if (phrase == null)
            {
                return new string[0];
            }

            List<string> result = new List<string>();

            for (int i = 0; i < phrase.Length; ++i)
            {
                // The bounds check leaves room for the second half of a pair; a pair is kept as
                // one token without the letter-or-digit test.
                if ((i < (phrase.Length - 1)) && char.IsSurrogatePair(phrase, i))
                {
                    result.Add(phrase.Substring(i, 2));
                    ++i;
                }
                else if (char.IsLetterOrDigit(phrase[i]))
                {
                    // Other characters are dropped, so "a-1 b" gives [a, 1, b].
                    result.Add(phrase.Substring(i, 1));
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Performs search graph to estimate the shortest Levenshtein path and the corresponding
        /// minimum error warping path.  This is an implementation of the Dijkstra shortest path tree
        /// algorithm on a bidirectional bi-chain graph for implementing the search. The implementation
        /// is inspired by the shortest-path tree implementation found in the NIST SCLIT tool
        /// </summary>
        /// <param name="referenceWords">Tokens of the transcription to consider.</param>
        /// <param name="recoWords">The result of recognition.</param>
        /// <returns>The Levenshtein path, which contains the deletion, insertion and substitution error counts.</returns>
        private Path FindBestPath(string[] referenceWords, string[] recoWords)
        {
            // create a list of unprocessed path segments
            List<Path> unprocessedPaths = new List<Path>();
            // Path equality uses only the two indices, so this map holds the best node found so
            // far for each grid point, while unprocessedPaths is kept sorted by PathComparer with
            // the cheapest node first.
            Dictionary<Path, Path> allPaths = new Dictionary<Path, Path>();

            // The search starts at grid point (0, 0) with no errors.
            unprocessedPaths.Add(new Path());

            // The loop exits only through the return at the end point.
            while (true)
            {
                // Taking the cheapest node first means that, with non-negative penalties, the
                // first end node taken has the lowest total cost.
                Path currentPath = unprocessedPaths[0];

                // remove this path from the unprocessed list
                unprocessedPaths.RemoveAt(0);

                // Are we at the end of the search graph?
                if ((currentPath.ReferenceIndex == referenceWords.Length) &&
                    (currentPath.RecoIndex == recoWords.Length))
                {
                    // Two empty inputs end here at once, with all counts zero.
                    return currentPath;
                }

                // We have three actions that we can take - insertion, deletion and substitution
                // Substitution
                if (currentPath.ReferenceIndex < referenceWords.Length)
                {
                    if (currentPath.RecoIndex < recoWords.Length)
                    {
                        Path substitutionPath = new Path(currentPath);
                        substitutionPath.ReferenceIndex++;
                        substitutionPath.RecoIndex++;
                        // Tokens are compared ordinal and case-insensitive, so "Call" against
                        // "call" advances both indices at no cost and keeps TransitionType None.
                        if (0 != string.Compare(referenceWords[currentPath.ReferenceIndex], recoWords[currentPath.RecoIndex], StringComparison.OrdinalIgnoreCase))
                        {
                            substitutionPath.Substitutions++;
                            substitutionPath.TransitionType = TransitionType.Substitution;
                        }

                        AddPath(unprocessedPaths, allPaths, substitutionPath);
                    }

                    // Deletion
                    Path deletePath = new Path(currentPath);
                    // A deletion consumes one reference token and no recognized token.
                    deletePath.ReferenceIndex++;
                    deletePath.Deletions++;
                    deletePath.TransitionType = TransitionType.Deletion;
                    AddPath(unprocessedPaths, allPaths, deletePath);
                }

                // Insertion
                if (currentPath.RecoIndex < recoWords.Length)
                {
                    Path insertionPath = new Path(currentPath);
                    // An insertion consumes one recognized token and no reference token.
                    insertionPath.RecoIndex++;
                    insertionPath.Insertions++;
                    insertionPath.TransitionType = TransitionType.Insertion;
                    AddPath(unprocessedPaths, allPaths, insertionPath);
                }
            }
        }

        /// <summary>
        /// Adds the path based in its cost to the unprocessed paths.
        /// </summary>
        /// <param name="unprocessedPaths">Unprocessed paths.</param>
        /// <param name="allPaths">All paths.</param>
        /// <param name="newPath">New path.</param>
        private void AddPath(List<Path> unprocessedPaths, Dictionary<Path, Path> allPaths, Path newPath)
        {
            // Cost is recomputed from the counts rather than added to the parent's, e.g. 1
            // substitution and 2 deletions with default penalties cost 4 + 3 + 3 = 10.
            newPath.Error =
                this.substitutionPenalty * newPath.Substitutions +
                this.insertionPenalty * newPath.Insertions +
                this.deletionPenalty * newPath.Deletions;

            // Check if path already exists
            Path existing;
            if (allPaths.TryGetValue(newPath, out existing))
            {
                // Is it better than the existing one? If not, bail.
                if (existing.Error <= newPath.Error)
                {
                    return;
                }

                // We have to remove it - the costing has changed.
                // Find it... it's more work to find the entry but it's
                // much easier to remove
                int foundIndex = unprocessedPaths.BinarySearch(existing, pathComparer);

                // Not looking for it, but better be safe...
                if (foundIndex >= 0)
                {
                    unprocessedPaths.RemoveAt(foundIndex);
                }
            }

            // Always save new hashed path
            allPaths[newPath] = newPath;

            // It's a new or lower cost path, so we have to see if it gets inserted, and if so, where
            // Our comparer leverages a bias for long paths (when error is the same) so we don't normally
            // need to check for equal cost paths
            int insertionIndex = unprocessedPaths.BinarySearch(newPath, pathComparer);

            // Insertion index comes back as a bitwise-complement if we didn't find it
            if (insertionIndex < 0)
            {
                // BinarySearch returns the complement of the first larger element's index when
                // there is no equal one, so ~ turns it back into the position that keeps the list
                // sorted.
                insertionIndex = ~insertionIndex;
            }

            unprocessedPaths.Insert(insertionIndex, newPath);
        }

        /// <summary>
        /// Comparer to pick the most leasst cost path that has the wost match.
        /// </summary>
        private class PathComparer : IComparer<Path>
        {
            /// <summary>
            /// Comparer for a path object using Error, PathLength and ReferenceIndex as priority keys
            /// in that order.
            /// </summary>
            /// <param name="firstPath">One path to be compared.</param>
            /// <param name="secondPath">The other path to be compared.</param>
            /// <returns>Less than zero if x is less than y, zero if x equals y, greater than zero if
            /// x is greater than y.</returns>
            public int Compare(Path firstPath, Path secondPath)
            {
                // Lower cost sorts first; among equal costs, more tokens consumed sorts first,
                // then the smaller reference index. E.g. at cost 3, nodes (1, 2) and (2, 1) both
                // have length 3, and (1, 2) comes first.
                int comparison = firstPath.Error.CompareTo(secondPath.Error);
                if (comparison == 0)
                {
                    // Negating the comparison puts longer paths ahead, so among equal costs the
                    // search keeps moving toward the end.
                    comparison = -1 * firstPath.PathLength.CompareTo(secondPath.PathLength);

                    // This may seem silly, but we later prefer the first-found path
                    // so we need to bias earlier indices
                    if (comparison == 0)
                    {
                        comparison = firstPath.ReferenceIndex.CompareTo(secondPath.ReferenceIndex);
                    }
                }

                return comparison;
            }
        }

        /// <summary>
        /// Provices the Path in form of variables - insertion, deletion and substitution.
        /// </summary>
        private enum TransitionType
        {
            /// <summary>
            /// None marks the root and steps where both tokens matched.
            /// </summary>
            None,
            Insertion,
            Deletion,
            Substitution
        }

        /// <summary>
        /// Stores information for each path.
        /// </summary>
        private class Path
        {
            /// <summary>
            /// Initializes a new instance of the Path class.
            /// </summary>
            /// <param name="other">Other path.</param>
            internal Path(Path other)
            {
                // Counts and indices are copied and the parent is linked, but Error and
                // TransitionType are left at their defaults: AddPath sets Error, and
                // TransitionType stays None unless the caller sets it.
                this.ReferenceIndex = other.ReferenceIndex;
                this.RecoIndex = other.RecoIndex;
                this.Insertions = other.Insertions;
                this.Substitutions = other.Substitutions;
                this.Deletions = other.Deletions;
                this.PreviousNode = other;
            }

            /// <summary>
            /// Initializes a new instance of the Path class.
            /// </summary>
            internal Path()
            {
            }

            /// <summary>
            /// Gets or sets the index of a word in the reference transcript.
            /// </summary>
            internal int ReferenceIndex { get; set; }

            /// <summary>
            /// Gets or sets the index of a word in the SR result array.
            /// </summary>
            internal int RecoIndex { get; set; }

            /// <summary>
            /// Gets or sets number of insertions.
            /// </summary>
            internal int Insertions { get; set; }

            /// <summary>
            /// Gets or sets number of substitutions.
            /// </summary>
            internal int Substitutions { get; set; }

            /// <summary>
            /// Gets or sets number of deletions.
            /// </summary>
            internal int Deletions { get; set; }

            /// <summary>
            /// Gets or sets previous path in sequence of paths.
            /// </summary>
            internal Path PreviousNode { get; set; }

            /// <summary>
            /// Gets or sets the type of the transition from this node.
            /// </summary>
            internal TransitionType TransitionType { get; set; }

            /// <summary>
            /// Gets or sets error used for prioritize the next path to create.
            /// </summary>
            internal double Error { get; set; }

            /// <summary>
            /// Gets the sum of indexes in reference transcript and SR result array.
            /// </summary>
            internal int PathLength
            {
                get
                {
                    // Tokens consumed on both sides, e.g. (2, 1) gives 3.
                    return this.ReferenceIndex + this.RecoIndex;
                }
            }

            /// <summary>
            /// Verifies if the two path are equal.
            /// </summary>
            /// <param name="obj">Other path.</param>
            /// <returns>If the paths are equal.</returns>
            public override bool Equals(object obj)
            {
                // Only the grid point counts for equality, so nodes with different error counts at
                // the same indices are the same dictionary key.
                Path path = (Path)obj;
                return
                    path.ReferenceIndex == this.ReferenceIndex &&
                    path.RecoIndex == this.RecoIndex;
            }

            /// <summary>
            /// Gets path's hash code.
            /// </summary>
            /// <returns>Path's hash code.</returns>
            public override int GetHashCode()
            {
                // An int's hash code is the value itself, so (2, 1) hashes to 2 * 31 + 1 = 63.
                return (this.ReferenceIndex.GetHashCode() * 31) + this.RecoIndex.GetHashCode();
            }
        }
    }
}
