/*
 * Holds the presentation contexts of an association, requested or accepted, keyed by their
 * one-byte ID in a SortedDictionary, so Bytes and Dump always follow ascending ID order. Bytes
 * concatenates the encoding of each context, and the indexer lets a reply be matched to its
 * proposal.
 */
using System.Text;
using System.Collections.Generic;
using Themisto.IO;

namespace Themisto.Network.PDU
{
    public class DcmPresentationContexts:System.Collections.IEnumerable
    {
        public static readonly byte PRESENTATION_RQ_ID = 0x20;
        public static readonly byte PRESENTATION_RS_ID = 0x21;

        public byte[] Bytes
        {
            get
            {
                DcmStream stream = Common.GetStream();
                foreach (KeyValuePair<byte, IPresentationContext> pair in this.contexts)
                {
                    stream.Add(pair.Value.Bytes);
                }
                return stream.Bytes;
            }
        }

        public int Count
        {
            get { return this.contexts.Count; }
        }

        SortedDictionary<byte, IPresentationContext> contexts = new SortedDictionary<byte, IPresentationContext>();

        /// <summary>
        /// get returns null for an unknown ID; set stores only when the ID is absent and otherwise
        /// ignores the value, unlike Add, which replaces.
        /// </summary>
        public IPresentationContext this[byte id]
        {
            get
            {
                if (!this.contexts.ContainsKey(id))
                {
                    return null;
                }
                return this.contexts[id];
            }
            set
            {
                if (!this.contexts.ContainsKey(id))
                {
                    this.contexts[id] = value;
                }
            }
        }

        public DcmPresentationContexts()
        { }

        public void Add(IPresentationContext context)
        {
            // An existing context with the same ID is replaced, so adding IDs 1, 3, 1 leaves two
            // entries.
            if (this.contexts.ContainsKey(context.ID))
            {
                this.contexts.Remove(context.ID);
            }

            this.contexts[context.ID] = context;
        }

        public string Dump()
        {
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<byte, IPresentationContext> pair in this.contexts)
            {
                sb.AppendLine(pair.Value.Dump());
            }
            if (sb.Length > 0)
            {
                // Removes the last character of the line break appended after the final context.
                sb.Length--;
            }

            return sb.ToString();
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            // Yields boxed KeyValuePair<byte, IPresentationContext> items, not the contexts
            // themselves.
            foreach (KeyValuePair<byte, IPresentationContext> item in this.contexts)
            {
                yield return item;
            }
        }
    }
}
