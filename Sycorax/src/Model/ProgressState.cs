/*
 * Carries two-level progress, a count of parent steps and of child steps within the current
 * parent, and turns each into a 0-to-1 fraction. Being a struct, it is copied wherever it is
 * passed, including to StatusChangeEvent handlers.
 */
namespace Sycorax.Model
{
    public struct ProgressState
    {
        public delegate void StatusChangeEvent(ProgressState status);

        #region プロパティ
        public int ParentCount { get; set; }
        public int ParentCompleted { get; set; }
        /// <summary>
        /// Returns 0.0 when ParentCount is zero instead of dividing by zero; with 1 of 4 done it
        /// gives 0.25.
        /// </summary>
        public double ParentProgress
        {
            get
            {
                double d = 0.0;
                if (this.ParentCount != 0)
                {
                    d = (double)this.ParentCompleted / this.ParentCount;
                }

                return d;
            }
        }
        public int ChildCount { get; set; }
        public int ChildCompleted { get; set;}
        public double ChildProgress
        {
            get
            {
                double d = 0.0;
                if (this.ChildCount != 0)
                {
                    d = (double)this.ChildCompleted / this.ChildCount;
                }
                return d;
            }
        }

        /// <summary>
        /// Finishing a parent step clears the child counts for the next one: from 1 of 4 with child
        /// 3 of 5, the result is 2 of 4 with child 0 of 0, so ChildProgress reads 0.0.
        /// </summary>
        public static ProgressState operator ++(ProgressState obj)
        {
            obj.ParentCompleted++;
            obj.ChildCount = 0;
            obj.ChildCompleted = 0;

            return obj;
        }
        #endregion
    }
}
