/*
 * Checks the DICOM connection to one server by running a C-ECHO from the given calling AE title to
 * the server's AE title, host and port. Exec runs the library client synchronously, maps its
 * status to Result and copies the client's error text on failure. Try wraps this for the UI: it
 * shows a modal waiting dialog over the job and, once the dialog closes, shows a success or error
 * message.
 */
using System;
using System.Threading;
using static Sycorax.Model.NetworkSettingManager;
using Sycorax.Common;
using Sycorax.Threads;
using Sycorax.ViewModel;

namespace Sycorax.DICOM
{
    public class CEchoClient : Runable
    {
        public string CallingAETitle
        {
            get
            {
                return this.callingAE;
            }
        }

        private ServerInfo server;
        private string callingAE;

        public string CalledAETitle
        {
            get
            {
                return this.server.AETitle;
            }
        }
        public string Host
        {
            get
            {
                return server.Host;
            }
        }
        public int Port
        {
            get
            {
                return server.Port;
            }
        }

        public string ErrorString { get; private set; }

        private CancellationTokenSource cancelToken = new CancellationTokenSource();

        public CEchoClient(ServerInfo server, string callingAE) : base()
        {
            this.callingAE = callingAE;
            this.server = server;
            // The echo can't be stopped, so cancelling is disabled and Cancel throws.
            this.EnableCancel = false;
            this.StatusString = LocalResource.Resource.Connecting;
            this.Result = RunResult.None;
        }
        protected override CancellationTokenSource GetCancellationToken()
        {
            return this.cancelToken;
        }

        public override void Cancel()
        {
            throw new NotSupportedException("Can not cancel CEcho");
        }

        protected override void Exec()
        {
            this.IsRunning = true;
            Themisto.Network.SCU.CEchoClient client = new Themisto.Network.SCU.CEchoClient(this.Host, this.Port, this.CallingAETitle, this.CalledAETitle);
            client.Run(true);
            // Any client status other than Success counts as Fail.
            Result = client.Status == Themisto.Network.SCU.SCU.State.Success ? RunResult.Success : RunResult.Fail;
            if (this.Result != RunResult.Success)
            {
                this.ErrorString = client.ErrorString;
            }
            this.IsRunning = false;
        }

        public static void Try(ServerInfo server, string callingAE)
        {
            CEchoClient client = new CEchoClient(server, callingAE);
            Dialogs.WatingDlg dlg = new Dialogs.WatingDlg(new WaitingDlgViewModel(client));
            dlg.ShowDialog();
            // ShowDialog is modal, so Result is read only after the dialog has closed.
            if (client.Result == RunResult.Success)
            {
                Util.InfomationMessage("Sycorac", LocalResource.Resource.OperationSuccess);
            }
            else
            {
                Util.ErrorMessage(string.Format("{0}\n{1}", LocalResource.Resource.OperationFail, client.ErrorString));
            }
        }
    }
}
