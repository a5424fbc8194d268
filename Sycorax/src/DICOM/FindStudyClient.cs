/*
 * Runs one study-level search as a cancellable background job. Exec clears earlier results, sends
 * Criteria through the wrapped FindClient helper, and stores the outcome in Result. The AE titles,
 * host and port are stored in that helper, so setting them here writes straight through to it.
 * Cancel forwards to the helper, and Studies hands out a copy of whatever the last search
 * collected.
 */
#region Imports

using System.Collections.Generic;
using System.Linq;
using Themisto.Data;
using Themisto.Network.SCU;
using Themisto.Network.SCU.Criteria;
using Sycorax.Threads;
using System.Threading;
using LocalResource;

#endregion


namespace Sycorax.DICOM
{
    /// <summary>
    /// Find Study Client 
    /// </summary>
    public class FindStudyClient : Runable
    {
        private bool bCancel = false;

        /// <summary>
        /// Get or Set Calling AE Title
        /// </summary>
        public string CallingAE
        {
            // These connection properties keep no state of their own. They read and write the
            // wrapped FindClient, so the values set before Exec are the ones the query uses.
            get { return client.CallingAE; }
            set { client.CallingAE = value; }
        }

        /// <summary>
        /// Get or Set Called AE Title
        /// </summary>
        public string CalledAE
        {
            get { return client.CalledAE; }
            set { client.CalledAE = value; }
        }

        /// <summary>
        /// Get or Set IP Address
        /// </summary>
        public string Host
        {
            get { return client.Host; }
            set { client.Host = value; }
        }

        /// <summary>
        /// Get or Set Port number
        /// </summary>
        public int Port 
        {
            get { return client.Port; }
            set { client.Port = value; }
        }

        /// <summary>
        /// Get Last error string
        /// </summary>
        public string ErrorString
        {
            get { return client.ErrorString; }
        }

        /// <summary>
        /// Get or Set Study search criteria
        /// </summary>
        public StudyCriteria Criteria { get; set; }

        /// <summary>
        /// Get Study
        /// </summary>
        public DcmDataset[] Studies
        {
            // Each read returns a new array copy. A caller can keep it even after a later Exec
            // clears and refills the list.
            get { return studies.ToArray(); }
        }

        /// <summary>
        /// Studies
        /// </summary>
        private List<DcmDataset> studies = new List<DcmDataset>();


        /// <summary>
        /// Find class wapper
        /// </summary>
        FindClient client = new FindClient();

        /// <summary>
        /// Cancel Token
        /// </summary>
        private CancellationTokenSource cancelToken = new CancellationTokenSource();


        /// <summary>
        /// Constructor
        /// </summary>
        public FindStudyClient()
        {
            // Marks the job as cancellable and sets its status text to the localized searching
            // message before any run.
            EnableCancel = true;
            StatusString = Resource.Searching;
        }


        /// <summary>
        /// Get Cancellation Token
        /// </summary>
        /// <returns></returns>
        protected override CancellationTokenSource GetCancellationToken()
        {
            return cancelToken;
        }


        /// <summary>
        /// Cancel Execute
        /// </summary>
        public override void Cancel()
        {
            bCancel = true;
            // Forwards to the helper, which stops the query it last started. Before the first Exec
            // no query exists, so the call has no effect there.
            client.Cancel();
        }

        /// <summary>
        /// Execute as background 
        /// </summary>
        protected override void Exec()
        {
            bCancel = false;

            // A null Criteria is replaced by an empty StudyCriteria, and that replacement stays
            // set for later runs.
            if (Criteria == null)
            {
                Criteria = new StudyCriteria();
            }


            // Results from a previous run are dropped so that Studies reflects this search alone.
            studies.Clear();

            IsRunning = true;

            client.CalledAE = CalledAE;
            client.CallingAE = CallingAE;
            client.Host = Host; 
            client.Port = Port;

            // Search maps the helper's final state to Success, Canceled or Fail. It appends every
            // returned dataset to studies even when the outcome is not Success.
            Result = FindClient.Search(client, Criteria, studies);
            
            if(Result != RunResult.Success)
            {
                IsRunning = false;
                return;
            }

            IsRunning = false;
        }
    }
}
