namespace Sycorax.Threads
{
    using System;

    public interface IRunable
    {
        /// <summary>
        /// 是否正在执行
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// 执行过程中的异常文件
        /// </summary>
        string[] ErrorStrings { get; }

        /// <summary>
        /// 执行过程中是否存在异常文件
        /// </summary>
        bool HasError { get; }

        /// <summary>
        /// 执行过程中的状态信息，用于界面上状态更新
        /// </summary>
        string StatusString { get; }

        /// <summary>
        /// 一次交换运行的结果
        /// </summary>
        RunResult Result { get; }

        /// <summary>
        /// 最新的异常对象
        /// </summary>
        Exception Exception { get; }

        bool EnableCancel { get; }

        /// <summary>
        /// 执行当前对象独立的线程
        /// </summary>
        void Run();

        /// <summary>
        /// 当前类独立线程的取消方法
        /// </summary>
        void Cancel();
    }

    /// <summary>
    /// 当执行线程结束后的结果标识
    /// </summary>
    public enum RunResult
    {
        /// <summary>
        /// 尚未执行
        /// </summary>
        None,

        /// <summary>
        /// 执行成功
        /// </summary>
        Success,

        /// <summary>
        /// 执行失败
        /// </summary>
        Fail,

        /// <summary>
        /// 线程取消
        /// </summary>
        Canceled,
    }
}
