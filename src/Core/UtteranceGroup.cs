/*
 * Holds an ordered list of utterances plus nested subgroups, forming a tree; Count and the indexer
 * see only this group's direct utterances, never those of subgroups.
 */
using System.Collections.Generic;
using Microsoft.Speech.Tools.AppDev.Configuration;

namespace Microsoft.Speech.Tools.AppDev.Core
{
    public class UtteranceGroup
    {
        private List<Utterance> utterances = new List<Utterance>();
        private List<UtteranceGroup> subgroupList = new List<UtteranceGroup>();
        /// <summary>
        /// Created on first read of SubGroups and reused; as a read-only wrapper over subgroupList
        /// it still shows groups added later.
        /// </summary>
        private IList<UtteranceGroup> readonlySubgroups;

        /// <summary>
        /// Leaves Id null and IsSequence false.
        /// </summary>
        public UtteranceGroup()
        {
        }

        public UtteranceGroup(string inId, bool inIsSequence)
        {
            this.Id = inId;
            this.IsSequenceFlag = inIsSequence;
        }

        /// <summary>
        /// Protected so derived groups can set it, as EmmaUtteranceGroup does in its constructor.
        /// </summary>
        protected bool IsSequenceFlag { get; set; }

        protected List<Utterance> Utterances
        {
            get { return utterances; }
        }

        public virtual void AddUtterance(Utterance utterance)
        {
            this.utterances.Add(utterance);
        }

        public virtual void AddSubGroup(UtteranceGroup group)
        {
            this.subgroupList.Add(group);
        }

        public string Id { get; protected set; }

        /// <summary>
        /// An index outside 0 to Count - 1 throws ArgumentOutOfRangeException, as List does.
        /// </summary>
        public Utterance this[int index]
        {
            get { return this.utterances[index]; }
        }

        public int Count
        {
            get { return this.utterances.Count; }
        }

        public bool IsSequence
        {
            get { return this.IsSequenceFlag; }
        }

        public IList<UtteranceGroup> SubGroups
        {
            get
            {
                if (this.readonlySubgroups == null)
                {
                    this.readonlySubgroups = this.subgroupList.AsReadOnly();
                }
                return this.readonlySubgroups;
            }
        }
    }
}
