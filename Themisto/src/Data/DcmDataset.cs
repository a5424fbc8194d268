/*
 * Stores DICOM data elements in a two-level sorted map keyed first by group and then by element
 * number, so enumeration, serialization and length sums all run in ascending tag order. Elements
 * enter through AddNew, which keeps the first element stored under a tag, or through Insert, which
 * replaces the existing element and then recomputes that group's length element. Adding the
 * character-set element pushes its string onto every encoded-text element already stored, and
 * encoded elements added later take whatever value is current when they arrive. DcmRange is a
 * plain from/to pair.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Themisto.Data
{
    public class DcmRange<Type>
    {
        public Type From { get; set; }
        public Type To { get; set; }

        public DcmRange(Type from, Type to)
        {
            this.From = from;
            this.To = to;
        }
        /// <summary>
        /// Single-value form: From and To are the same value, which gives a range of one.
        /// </summary>
        public DcmRange(Type value)
        {
            this.To = this.From = value;
        }
    }

    public class DcmDataset : IEnumerable<DataElement>
    {
        #region Properties
        public DcmTransferSyntax TransferSyntax { get; set; }
        /// <summary>
        /// Each call writes every element, in tag order, into a fresh stream using the dataset's
        /// TransferSyntax and returns a copy of the bytes. A dataset with no elements gives an
        /// empty array.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                byte[] buffer = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    foreach (DataElement element in this)
                    {
                        element.Write(ms, TransferSyntax);
                    }
                    buffer = new byte[ms.Length];
                    System.Buffer.BlockCopy(ms.ToArray(), 0, buffer, 0, (int)ms.Length);
                }

                return buffer;
            }
        }

        /// <summary>
        /// The count is found by enumerating every element on each call rather than being kept as a
        /// stored value.
        /// </summary>
        public int ElementsCount
        {
            get
            {
                int count = 0;
                foreach (DataElement item in this)
                {
                    count++;
                }
                return count;
            }
        }
        public string Charcterset { get; set; }
        #endregion

        #region Declaration/Implementation
        /// <summary>
        /// Outer key is the group number and inner key is the element number. Both dictionaries are
        /// sorted, so enumeration yields (0008,0016) before (0008,0018) before (0010,0010).
        /// </summary>
        SortedDictionary<ushort, SortedDictionary<ushort, DataElement>> tags = new SortedDictionary<ushort, SortedDictionary<ushort, DataElement>>();

        public DcmDataset()
        {
        }

        public DcmDataset(DcmTransferSyntax transferSyntax)
        {
            this.TransferSyntax = transferSyntax;
        }

        /// <summary>
        /// Deep-copies each element of src under src's transfer syntax. A null src gives an empty
        /// dataset with no transfer syntax set.
        /// </summary>
        public DcmDataset(DcmDataset src)
        {
            if (src == null)
                return;
            this.TransferSyntax = src.TransferSyntax;
            foreach (DataElement element in src)
            {
                this.AddNew(new DataElement(element, this.TransferSyntax));
            }
        }

        /// <summary>
        /// Reads elements until GetElement returns null. Each element goes through AddNew, so a tag
        /// that appears twice in the stream keeps its first occurrence.
        /// </summary>
        public DcmDataset(DcmTransferSyntax transferSyntax, Stream input)
        {
            this.TransferSyntax = transferSyntax;
            var dictionary = DcmDictionary.Instance();

            while (true)
            {
                DataElement element = DataElement.GetElement(input, dictionary, TransferSyntax);
                if (element == null) break;
                this.AddNew(element);
            }
        }

        /// <summary>
        /// Sums the encoded length of each element under the given syntax, which may differ from
        /// the dataset's own TransferSyntax.
        /// </summary>
        public int GetLength(DcmTransferSyntax syntax)
        {
            int size = 0;
            foreach (DataElement element in this)
            {
                size += element.GetElementLength(syntax);
            }
            return size;
        }

        public void Clear()
        {
            tags.Clear();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Yields elements group by group in ascending order, and within a group by ascending
        /// element number.
        /// </summary>
        public IEnumerator<DataElement> GetEnumerator()
        {
            foreach (var group in this.tags)
            {
                foreach (var number in group.Value)
                {
                    yield return number.Value;
                }
            }
        }

        public void AddNew(DataElement element)
        {
            // A duplicate tag is silently ignored. Insert is the path that replaces an existing
            // element.
            if (null != Find(element.Group, element.Element))
                return;

            if (!this.tags.ContainsKey(element.Group))
            {
                SortedDictionary<ushort, DataElement> groupElements = new SortedDictionary<ushort, DataElement>();
                groupElements.Add(element.Element, element);
                this.tags.Add(element.Group, groupElements);
            }
            else
            {
                SortedDictionary<ushort, DataElement> groupElements = this.tags[element.Group];
                if (!groupElements.ContainsKey(element.Element))
                {
                    groupElements.Add(element.Element, element);
                }
            }

            //设置编码
            if (element.Group == DcmEncoding.TagGroup && element.Element == DcmEncoding.TagElement)
            {
                // The character-set element is stored before this runs, so the query below also
                // visits it if its own VR is marked as encoded.
                Charcterset = element.GetString();
                // Existing encoded-text elements across all groups are retagged, so a character
                // set that arrives after them still reaches them.
                var list = this.tags.Values.SelectMany(o => o.Values).Where(o => o.Vr.TextEncoding == VR.TextEncode.Encoded);
                foreach (var item in list)
                {
                    item.Charcterset = this.Charcterset;
                }
            }
            //需要编码的标签
            else if (element.Vr.TextEncoding == VR.TextEncode.Encoded)
            {
                // Takes the character set as it is now. If the dataset has none yet, this is null
                // until the character-set element is added.
                element.Charcterset = this.Charcterset;
            }
        }

        /// <summary>
        /// Null is ignored. An existing element with the same tag is removed first without a length
        /// update, because UpdateGroupLength runs once after the new element is in place.
        /// </summary>
        public void Insert(DataElement element)
        {
            if (element == null) return;
            if (null != Find(element.Group, element.Element))
            {
                Remove(element.Group, element.Element, false);
            }

            AddNew(element);
            UpdateGroupLength(element.Group);
        }

        public void Insert(IEnumerable<DataElement> elements)
        {
            foreach (var item in elements)
            {
                Insert(item);
            }
        }

        /// <summary>
        /// Removes the stored element with the same group and element numbers, not necessarily the
        /// same instance, and refreshes the group length.
        /// </summary>
        public void Remove(DataElement element)
        {
            if (element == null) return;
            Remove(element.Group, element.Element, true);
        }

        public ushort[] GetGroupList()
        {
            List<ushort> list = new List<ushort>();
            foreach (var item in this.tags)
            {
                list.Add(item.Key);
            }
            return list.ToArray();
        }

        public DataElement[] GetElements(ushort group)
        {
            // Returns null for an unknown group. A group whose elements were all removed still
            // exists as an empty inner map, so it gives an empty array and still appears in
            // GetGroupList.
            if (!this.tags.ContainsKey(group)) return null;
            var group_tags = this.tags[group];
            return group_tags.Values.ToArray();
        }

        public DataElement Find(DcmDictionary.eGroups group, ushort element)
        {
            return this.Find((ushort)group, element);
        }

        public DataElement Find(ushort group, ushort element)
        {
            if (!this.tags.ContainsKey(group)) return null;
            var group_tags = this.tags[group];
            if (!group_tags.ContainsKey(element)) return null;
            return group_tags[element];
        }

        public DataElement this[ushort group, ushort element]
        {
            get
            {
                return Find(group, element);
            }
        }
        #endregion

        #region Private Methods
        private void Remove(ushort group, ushort element, bool bUpdateLength)
        {
            if (!this.tags.ContainsKey(group)) return;
            var group_tags = this.tags[group];
            if (group_tags.ContainsKey(element))
            {
                // Only the inner entry is dropped. The group key stays in tags even when its map
                // becomes empty.
                group_tags.Remove(element);
                if (bUpdateLength)
                {
                    UpdateGroupLength(group);
                }
            }
        }
        /// <summary>
        /// Does nothing unless the group holds a group-length element. Otherwise it sums the
        /// lengths of the group's other elements under the dataset's TransferSyntax; for example,
        /// elements of 12 and 20 bytes give 32.
        /// </summary>
        private void UpdateGroupLength(ushort group)
        {
            DataElement groupLength = this.Find(group, DcmDictionary.GroupLengthElement);
            if (groupLength == null) return;
            DataElement[] elements = GetElements(group);
            int size = 0;
            foreach (var element in elements)
            {
                if (element.Element == DcmDictionary.GroupLengthElement) continue;
                size += element.GetElementLength(this.TransferSyntax);
            }
            // The value is written only when it differs, which leaves an unchanged element
            // untouched.
            if (groupLength.GetUInt() != size)
                groupLength.SetUInt((uint)size);
        }

        /// <summary>
        /// Recomputes the length element of every group currently present, in ascending group
        /// order.
        /// </summary>
        private void UpdateGroupLength()
        {
            ushort[] group_list = this.GetGroupList();
            foreach (var group in group_list)
            {
                this.UpdateGroupLength(group);
            }
        }
        #endregion
    }
}
