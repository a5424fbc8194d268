/*
 * Runs one or more series-level searches as a cancellable background job. Callers add
 * SeriesCriteria to Criterias before starting. Exec clears earlier results, then queries each
 * criteria in list order through the wrapped FindClient, appending every match to one shared list,
 * and stops at the first query that fails or at a cancel.
 * Connection settings are stored in that helper, so the properties here write straight through to
 * it. An empty Criterias list leaves Result unassigned by Exec and Series empty.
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
    /// Find Series Client
    /// </summary>
    public class FindSeriesClient : Runable
    {
        /// <summary>
        /// Get or Set Calling AE Title
        /// </summary>
        public string CallingAE
        {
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
        /// Get or Set Series search criteria
        /// </summary>
        private SeriesCriteria Criteria { get; set; }

        /// <summary>
        /// Get or Set Series search criterias
        /// </summary>
        public List<SeriesCriteria> Criterias { get; private set; }

        /// <summary>
        /// Get Series
        /// </summary>
        public DcmDataset[] Series
        {
            // Returns a fresh array copy, so the combined matches from all criteria stay stable
            // for the caller after a later Exec clears the list.
            get { return series.ToArray(); }
        }

        /// <summary>
        /// Series
        /// </summary>
        private List<DcmDataset> series = new List<DcmDataset>();


        /// <summary>
        /// Series FindClient class wapper
        /// </summary>
        FindClient client = new FindClient();

        /// <summary>
        /// Cancel Operation Token
        /// </summary>
        private CancellationTokenSource cancelToken = new CancellationTokenSource();


        /// <summary>
        /// Constructor
        /// </summary>
        public FindSeriesClient()
        {
            EnableCancel = true;
            StatusString = Resource.Searching;
            // Criterias starts empty and its setter is private, so callers fill this same list
            // rather than replacing it.
            Criterias = new List<SeriesCriteria>();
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
            // Stops the query currently running in the helper; Exec checks Result before each
            // criteria, so no query for a later criteria is started.
            Result = RunResult.Canceled;
            client.Cancel();
        }

        /// <summary>
        /// Execute as background 
        /// </summary>
        protected override void Exec()
        {
            if (Criteria == null)
            {
                Criteria = new SeriesCriteria();
            }

            // Cleared once before the loop so that matches from every criteria accumulate together
            // in one list.
            series.Clear();

            IsRunning = true;

            client.CalledAE = CalledAE;
            client.CallingAE = CallingAE;
            client.Host = Host; 
            client.Port = Port;

            foreach (SeriesCriteria criteria in Criterias)
            {
                // Result ends as the first outcome that is not Success, or Success when every
                // criteria succeeds. For example, with three criteria where the second fails, the
                // third is not queried and Result is Fail. A cancel is kept as Canceled.
                if (Result == RunResult.Canceled)
                    break;
                RunResult ret = FindClient.Search(client, criteria, series);
                if (Result != RunResult.Canceled)
                    Result = ret;
                if (Result != RunResult.Success)
                    break;
            }

            IsRunning = false;
        }
    }

}
