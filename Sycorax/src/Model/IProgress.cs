namespace Sycorax.Model
{
    /// <summary>
    /// 进度状态控制的接口定义
    /// </summary>
    public interface IProgress
    {
        event ProgressState.StatusChangeEvent StatusChangeEventHandler;

        /// <summary>
        /// 当前类的执行状态
        /// </summary>
        ProgressState Status { get; }

        /// <summary>
        /// 返回当前类处于某个状态的信息
        /// </summary>
        string StatusString { get; }

        /// <summary>
        /// 当前线程是否正在执行
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// 是否可以取消
        /// </summary>
        bool EnableCancel { get; }

        /// <summary>
        /// 开始执行线程
        /// </summary>
        void Run();

        /// <summary>
        /// 取消执行的线程
        /// </summary>
        void Cancel();
    }
}
