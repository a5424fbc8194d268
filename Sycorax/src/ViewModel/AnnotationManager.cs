/*
 * Keeps annotations per image plane: for each PlaneType key (None, Axial, Coronal, Sagittal) a
 * dictionary from frame number to AnnotationList. Every constructor first creates these four empty
 * dictionaries, then fills them from AnnotationInfo data or copies another manager through each
 * list's text form. GetAnnotationsList flattens the data back into AnnotationInfo records for a
 * series id, the counting and HasAnnotations methods query it, and IsSame compares two managers
 * frame by frame through that same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Sycorax.DB.LocalDB;

namespace Sycorax.ViewModel
{
    public class AnnotationManager : System.Collections.IEnumerable
    {
        public Dictionary<uint, AnnotationList> Axial
        {
            get
            {
                return this.annotations[Themisto.IO.DcmFile.PlaneType.Axial];
            }
        }

        public Dictionary<uint, AnnotationList> Coronal
        {
            get
            {
                return this.annotations[Themisto.IO.DcmFile.PlaneType.Coronal];
            }
        }

        public Dictionary<uint, AnnotationList> Sagittal
        {
            get
            {
                return this.annotations[Themisto.IO.DcmFile.PlaneType.Sagittal];
            }
        }

        /// <summary>
        /// Looks up the plane's dictionary directly, so a PlaneType outside the four created keys
        /// throws KeyNotFoundException.
        /// </summary>
        public Dictionary<uint, AnnotationList> this[Themisto.IO.DcmFile.PlaneType type]
        {
            get
            {
                return this.annotations[type];
            }
        }

        /// <summary>
        /// The outer keys are fixed by SetAnnotationDictionary; only the inner frame dictionaries
        /// change.
        /// </summary>
        private Dictionary<Themisto.IO.DcmFile.PlaneType, Dictionary<uint,AnnotationList>> annotations = new Dictionary<Themisto.IO.DcmFile.PlaneType, Dictionary<uint, AnnotationList>>();
        
        public AnnotationManager(Dictionary<Themisto.IO.DcmFile.PlaneType, Dictionary<uint,AnnotationInfo>> annotations)
        {
            SetAnnotationDictionary();
            if (annotations != null)
            {
                foreach (KeyValuePair<Themisto.IO.DcmFile.PlaneType, Dictionary<uint,AnnotationInfo>> item in annotations)
                {
                    foreach (var infoItem in item.Value)
	                {
                        // Each plane and frame gets a new AnnotationList built from the plane and
                        // the AnnotationInfo's Value.
                        this.annotations[item.Key][infoItem.Key] = new AnnotationList(item.Key, infoItem.Value.Value);
	                }
                }
            }
        }

        public AnnotationManager()
        {
            SetAnnotationDictionary();
        }

        public AnnotationManager(AnnotationManager src)
        {
            SetAnnotationDictionary();
            // A null source leaves the four planes empty.
            if (src == null) return;

            foreach (KeyValuePair<Themisto.IO.DcmFile.PlaneType, Dictionary<uint,AnnotationList>> item in src)
            {
                foreach (KeyValuePair<uint, AnnotationList> aList in item.Value)
                {
                    // Rebuilding from the list's ToString text gives the copy its own
                    // AnnotationList objects instead of sharing the source's.
                    this[item.Key][aList.Key] = new AnnotationList(item.Key, aList.Value.ToString());
                }
            }
        }

        public List<AnnotationInfo> GetAnnotationsList(int seriesID)
        {
            List<AnnotationInfo> list = new List<AnnotationInfo>();
            AnnotationInfo info;
            foreach (KeyValuePair<Themisto.IO.DcmFile.PlaneType, Dictionary<uint, AnnotationList>> item in this.annotations)
            {
                foreach (KeyValuePair<uint, AnnotationList> aItem in item.Value)
                {
                    // The uint frame key is cast to int for the record; each frame in every plane
                    // yields one record.
                    info = new AnnotationInfo(seriesID, item.Key, (int)aItem.Key, aItem.Value.ToString());
                    list.Add(info);
                }
            }
            return list;
        }

        public bool HasAnnotations(Themisto.IO.DcmFile.PlaneType type, uint frameNo)
        {
            bool hasAnnotation = false;
            Dictionary<uint, AnnotationList> alist = this[type];
            // A frame with no entry counts as having no annotation; otherwise the list's
            // HasAnnotation decides.
            if (alist.ContainsKey(frameNo))
            {
                hasAnnotation = alist[frameNo].HasAnnotation;
            }
            return hasAnnotation;
        }

        public int  GetAnnotationCount()
        {
            int count = 0;
            // Sums all four planes, None included.
            count += this.GetAnnotationCount(Themisto.IO.DcmFile.PlaneType.None);
            count += this.GetAnnotationCount(Themisto.IO.DcmFile.PlaneType.Axial);
            count += this.GetAnnotationCount(Themisto.IO.DcmFile.PlaneType.Coronal);
            count += this.GetAnnotationCount(Themisto.IO.DcmFile.PlaneType.Sagittal);
            return count;
        }

        public bool IsSame(AnnotationManager dst)
        {
            // Each PlaneType value is looked up in both managers, so the loop relies on every
            // value being one of the four created keys.
            foreach (Themisto.IO.DcmFile.PlaneType pt in Enum.GetValues(typeof(Themisto.IO.DcmFile.PlaneType)))
            {

                var srcDic = this[pt];
                var dstDic = dst[pt];

                List<uint> srcFrames = new List<uint>();
                foreach (var aItem in srcDic)
                {
                    // Frames whose text is empty are skipped, so an empty list on one side and a
                    // missing frame on the other still count as equal.
                    if (!string.IsNullOrEmpty(aItem.Value.ToString()))
                    {
                        srcFrames.Add(aItem.Key);
                    }
               }
                srcFrames.Sort();
                List<uint> dstFrames = new List<uint>();
                foreach (var aItem in dstDic)
                {
                    if (!string.IsNullOrEmpty(aItem.Value.ToString()))
                    {
                        dstFrames.Add(aItem.Key);
                    }
                }
                dstFrames.Sort();

                // Example: source frames {3, 7} against destination {3} differ in count, so the
                // result is false.
                if (srcFrames.Count != dstFrames.Count)
                {
                    return false;
                }

                for (int i = 0; i < srcFrames.Count; i++) 
                {
                    if (srcFrames[i] != dstFrames[i])
                    {
                        return false;
                    }

                    // Same frame numbers are not enough; the text of each frame's list must also
                    // match.
                    if (dstDic[srcFrames[i]].ToString() != srcDic[srcFrames[i]].ToString())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public int GetAnnotationCount(Themisto.IO.DcmFile.PlaneType plane)
        {
            int count = 0;
            Dictionary<uint, AnnotationList> alist = this[plane];
            if (!alist.Any())
            {
                return count;
            }
            foreach (var aItem in alist)
            {
                // Adds each frame's Count, so the total is the number of annotations, not the
                // number of frames.
                count += aItem.Value.Count;
            }
            return count;
        }

        /// <summary>
        /// Yields KeyValuePair&lt;PlaneType, Dictionary&lt;uint, AnnotationList&gt;&gt; items, the
        /// shape the copy constructor enumerates.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            foreach (var item in this.annotations)
            {
                yield return item;
            }
        }

        private void SetAnnotationDictionary()
        {
            annotations[Themisto.IO.DcmFile.PlaneType.None] = new Dictionary<uint, AnnotationList>();
            annotations[Themisto.IO.DcmFile.PlaneType.Axial] = new Dictionary<uint, AnnotationList>();
            annotations[Themisto.IO.DcmFile.PlaneType.Coronal] = new Dictionary<uint, AnnotationList>();
            annotations[Themisto.IO.DcmFile.PlaneType.Sagittal] = new Dictionary<uint, AnnotationList>();
        }
    }
}
