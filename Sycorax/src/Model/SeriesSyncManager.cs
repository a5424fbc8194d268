/*
 * Keeps registered image view models in step. When one of them reports a change to its WL/WW
 * setting, scale or frame number, the new value or frame step is copied to every other registered
 * one, as the SyncItem flags allow. Add and Remove subscribe and unsubscribe a single shared
 * handler. While it copies values, the handler detaches from every target and reattaches
 * afterwards, so the writes it makes do not start another round.
 */
using System.Collections.Generic;
using Sycorax.ViewModel;
using System.ComponentModel;
namespace Sycorax.Model
{
    /// <summary>
    /// 複数のシリーズの同期表示を行うクラス
    /// </summary>
    public static class SeriesSyncManager
    {
        /// <summary>
        /// 同期の種類列挙型
        /// </summary>
        public enum Sync
        {
            /// <summary>
            /// なし
            /// </summary>
            None   =  0,
            /// <summary>
            /// スクロール同期
            /// </summary>
            Scroll =  1,
            /// <summary>
            /// WindowL/W
            /// </summary>
            WLWW = 2,
            /// <summary>
            /// 倍率
            /// </summary>
            Scale = 4,
        }

        /// <summary>
        /// Shared by the whole application, since the class and its state are static.
        /// </summary>
        private static List<ImageViewModelBase> SyncTargetList =
            new List<ImageViewModelBase>();

        /// <summary>
        /// A single delegate instance, so that each -= matches the earlier += exactly.
        /// </summary>
        private static PropertyChangedEventHandler VmPropertyChangeHandler = null;

        /// <summary>
        /// 同期するアイテム
        /// </summary>
        public static Sync SyncItem { get; set; }

        static SeriesSyncManager()
        {
            VmPropertyChangeHandler = new PropertyChangedEventHandler(vm_PropertyChanged);

            // All three kinds start enabled; the flags combine bitwise to 1 | 2 | 4 = 7.
            SyncItem = Sync.Scroll | Sync.WLWW | Sync.Scale;
        }

        /// <summary>
        /// 同期対象を追加する
        /// </summary>
        public static void Add(ImageViewModelBase target)
        {
            // A target that is already registered is ignored, which prevents a second subscription
            // and double propagation.
            if (IsTarget(target)) return;

            SyncTargetList.Add(target);
            target.PropertyChanged += VmPropertyChangeHandler;
        }

        /// <summary>
        /// 同期対象から削除する
        /// </summary>
        public static void Remove(ImageViewModelBase target)
        {
            // Removing a target that was never added does nothing, because removing an absent
            // handler or list item is a no-op in .NET.
            target.PropertyChanged -= VmPropertyChangeHandler;
            SyncTargetList.Remove(target);
        }

        /// <summary>
        /// 同期対象か判定する
        /// </summary>
        public static bool IsTarget(ImageViewModelBase src)
        {
            foreach (var item in SyncTargetList)
            {
                if (item == src) return true;
            }
            return false;
        }

        private static void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var src =  sender as ImageViewModelBase ;

            // Without this, each write to another target would raise its PropertyChanged and copy
            // values back and forth.
            RemoveHandler();

            // Only one branch runs per event, chosen by the property name and its flag.
            if (e.PropertyName == "SelectedWLWWSetting" &&
                (SyncItem & Sync.WLWW) == Sync.WLWW )
            {
                foreach (var target in SyncTargetList)
                {
                    if (src != target)
                    {
                        target.SelectedWLWWSetting = src.SelectedWLWWSetting;
                    }
                }
            }
            else if (e.PropertyName == "Scale" &&
               (SyncItem & Sync.Scale) == Sync.Scale)
            {
                foreach (var target in SyncTargetList)
                {
                    if (src != target)
                    {
                        target.Scale = src.Scale;
                    }
                }
            }
            else if (e.PropertyName == "SelectedFrameNo" &&
                (SyncItem & Sync.Scroll) == Sync.Scroll)
            {
                // The step is relative: going from frame 3 to frame 5 moves every other target
                // forward by 2, which keeps their offsets.
                var diff = src.SelectedFrameNo - src.PrevSelectedFrameNo;
                foreach (var target in SyncTargetList)
                {
                    if (src != target)
                    {
                        target.MoveFrame(diff);
                    }
                }
            }

            // Resubscribes every target currently in the list once propagation is done.
            AddHandler();
        }

        private static void RemoveHandler()
        {
            foreach (var target in SyncTargetList)
            {
                target.PropertyChanged -= VmPropertyChangeHandler;
            }
        }
        private static void AddHandler()
        {
            foreach (var target in SyncTargetList)
            {
                target.PropertyChanged += VmPropertyChangeHandler;
            }
        }

    }
}
