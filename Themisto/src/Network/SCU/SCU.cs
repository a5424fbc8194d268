/*
 * Holds what every service class user shares: the peer address and AE titles, the run status,
 * cancellation and message IDs. Callers use the public Run, which calls the subclass's protected
 * Run on a pool task and turns unexpected exceptions into Fail. Cancel reaches the subclass only
 * through the handlers it added to OnCancelHande.
 */
using System;
using System.Threading.Tasks;

namespace Themisto.Network.SCU
{
    /// <summary>
    /// Base of the Service Class Users
    /// </summary>
    public abstract class SCU
    {
        #region Enum & Delegates

        public enum State
        {
            Running,
            Success,
            Warning,
            Fail,
            Abort,
            Cancel
        }

        public delegate void CancelHander();

        #endregion

        #region Properties and Events

        public string Server { get; private set; }
        public int Port { get; private set; }
        public string CallingAE { get; private set; }
        public string CalledAE { get; private set; }

        public State Status { get; protected set; }
        public string ErrorString { get; protected set; }
        public bool EnableCancel { get; protected set; }
        public bool IsRunnig { get; protected set; }

        public event CancelHander OnCancelHande;

        #endregion

        #region Private Member variables

        /// <summary>
        /// Static, so message IDs are unique across all clients in the process until the counter
        /// wraps.
        /// </summary>
        private static ushort messageID = 0;
        private static readonly object messageIDLock = new object();

        #endregion

        #region Constructors

        protected SCU(string server, int port, string callingAE, string calledAE)
        {
            Server = server;
            Port = port;
            CallingAE = callingAE;
            CalledAE = calledAE;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Run the service; with wait it returns when the service has ended.
        /// </summary>
        public void Run(bool wait = true)
        {
            // Set before the task starts, so a Cancel made right after Run(false) is not ignored.
            IsRunnig = true;
            Task task = Task.Factory.StartNew(() =>
            {
                try
                {
                    Run();
                }
                catch (Exception ex)
                {
                    NetworkLogger.Logger.Error(ex);
                    // A status that the subclass set before throwing is kept.
                    if (Status == State.Running)
                    {
                        Status = State.Fail;
                        ErrorString = ex.Message;
                    }
                }
                finally
                {
                    IsRunnig = false;
                }
            });

            if (wait)
            {
                task.Wait();
            }
        }

        /// <summary>
        /// Cancel the running service : nothing happens when nothing runs.
        /// </summary>
        public void Cancel()
        {
            if (EnableCancel && IsRunnig && OnCancelHande != null)
            {
                OnCancelHande();
            }
        }

        #endregion

        #region Protected Methods

        protected abstract void Run();

        /// <summary>
        /// Returns a value from 1 to 65535, never 0. After 65535 the counter wraps to 0 and is
        /// moved on to 1.
        /// </summary>
        protected ushort GetNewMessageID()
        {
            lock (messageIDLock)
            {
                messageID++;
                if (messageID == 0)
                {
                    messageID++;
                }
                return messageID;
            }
        }

        #endregion
    }
}
