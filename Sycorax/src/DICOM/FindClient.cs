/*
 * Wraps one C-Find query so both search jobs can share it. Run builds a new CFindClient from the
 * current connection settings and the given criteria, runs it, then copies its status, error text
 * and responses into this object. Search calls Run on a given instance, turns the resulting status
 * into a RunResult, and appends the responses to the caller's list. Cancel reaches whichever query
 * Run created last.
 */
#region Imports

using System.Collections.Generic;
using System.Linq;
using Themisto.Data;
using Themisto.Network.SCU;
using Themisto.Network.SCU.Criteria;
using Sycorax.Threads;

#endregion


namespace Sycorax.DICOM
{
    /// <summary>
    /// C-Find Help Class
    /// </summary>
    internal class FindClient
    {
        /// <summary>
        /// Get Status
        /// </summary>
        public SCU.State Status { get; private set; }

        /// <summary>
        /// Get or Set Calling AE
        /// </summary>
        public string CallingAE { get; set; }

        /// <summary>
        /// Get or Set Called AE
        /// </summary>
        public string CalledAE { get; set; }

        /// <summary>
        /// Get or Set IP Address
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Get or Set Port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Get LastError
        /// </summary>
        public string ErrorString { get; private set; }

        /// <summary>
        /// Get C-Find response
        /// </summary>
        public DcmDataset[] Response
        {
            // Returns a copy of the responses from the most recent Run.
            get { return response.ToArray(); }
        }

        /// <summary>
        /// Response
        /// </summary>
        private List<DcmDataset> response = new List<DcmDataset>();


        /// <summary>
        /// Run
        /// </summary>
        /// <param name="criteria"></param>
        public void Run(ICriteria criteria)
        {
            // A new query object is built on every call, so settings changed between runs take
            // effect on the next one, and Cancel targets this latest object.
            scu = new CFindClient(Host, Port, CallingAE, CalledAE, criteria);

            scu.Run(true);

            Status = scu.Status;
            ErrorString = scu.ErrorString;
            response = scu.Response;
        }

        /// <summary>
        /// C-Find SCU class
        /// </summary>
        private CFindClient scu;

        /// <summary>
        /// Cancel Run
        /// </summary>
        public void Cancel()
        {
            // Calling Cancel before any Run finds no query to stop and does nothing.
            if (scu != null)
                scu.Cancel();
        }

        /// <summary>
        /// Search
        /// </summary>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public static RunResult Search(FindClient client, ICriteria criteria, List<DcmDataset> result)
        {
            RunResult ret = RunResult.Success;

            client.Run(criteria);

            // Success maps to Success and Cancel maps to Canceled. Every other state maps to Fail.
            if (client.Status == CFindClient.State.Success)
            {
                ret = RunResult.Success;
            }
            else if(client.Status == CFindClient.State.Cancel){
                ret = RunResult.Canceled;
            }
            else
            {
                ret = RunResult.Fail;
            }

            // Responses are appended whatever the outcome, so a cancelled or failed query still
            // adds any datasets it returned.
            foreach (DcmDataset d in client.Response)
            {
                result.Add(d);
            }

            return ret;        
        }
    }

}
