using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using CommonExtensions;
using Themisto.Common;
using Themisto.Network.DIMSE;
using Themisto.Network.PDU;
using Themisto.Data;
using Themisto.IO;
using Themisto.Network.SCU.Criteria;

namespace Themisto.Network.SCU
{
    /// <summary>
    /// CGet Service Class User Service
    /// </summary>
    public class CGetClient : SCU
    {
        #region Public Properties

        public ushort MessageID { get; private set; }

        public List<DcmDataset> Response { get; private set; }

        #endregion Public Properties

        #region Private Members

        private ICriteria criteria;
        private string storeFolder;

        #endregion Private Members

        #region Constructors

        public CGetClient(string server, int port, string callingAE, string calledAE, ICriteria criteria, string storeFolder)
            : base(server, port, callingAE, calledAE)
        {
            this.criteria = criteria;
            this.storeFolder = storeFolder;

            MessageID = GetNewMessageID();

            Response = new List<DcmDataset>();
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// 別スレッドで実行されるメソッド。
        /// </summary>
        protected override void Run()
        {
            AAssociateRQ rq = GetAssociateRQ();

            try
            {
                ManualResetEvent mre = new ManualResetEvent(false);
                using (DcmClient conection = new DcmClient(this.Server, this.Port, rq))
                {
                    criteria.WriteLog();
                    conection.DimeseRcvHandle += new DcmClient.DimeseRcvHandler(delegate(PdvFragment.HeaderControlTyte type, byte precID, byte[] buffer)
                    {
                        if (type == PdvFragment.HeaderControlTyte.Cmd)
                        {
                            var res = conection.Result;
                            var ts = res.GeTransferSyntax(precID);

                            var cmd = DcmCommand.CreateReqCommnad(ts, new MemoryStream(buffer));
                            cmd.WriteLog("!!!!!");
                        }
                        else
                        {
                            var res = conection.Result;
                            var ts = res.GeTransferSyntax(precID);

                            using (MemoryStream stream = new MemoryStream(buffer))
                                Response.Add(new DcmDataset(ts, stream));
                        }
                    });

                    conection.AbortHandle += new DcmClient.AbortHandler(delegate(AAbort.eSource source, AAbort.eReason reason)
                    {
                        Status = Themisto.Network.SCU.SCU.State.Abort;
                        this.ErrorString = string.Format("Abort Source:{0} Abort Reason:{1}", source.ToString(), reason.ToString());
                        mre.Set();
                    });

                    conection.Connect();

                    if (conection.Result.Status == AAssociateRJ.eResult.Accept)
                    {
                        var ctx = conection.Result[DcmUID.CGetSOP.UID];
                        if (ctx != null)
                        {
                            criteria.TransferSyntax = ctx.TransferSyntax;
                            DcmDimse dimse = CreateDimse(MessageID, conection.Result.MaxPduLength, ctx);

                            conection.Send(dimse);
                            mre.WaitOne();
                        }
                        else
                            Status = Themisto.Network.SCU.SCU.State.Fail;
                    }
                    else
                        Status = Themisto.Network.SCU.SCU.State.Fail;
                }
            }
            catch (Exception ex)
            {
                Status = Themisto.Network.SCU.SCU.State.Fail;
                throw ex;
            }
            finally
            {
                this.IsRunnig = false;
            }
        }

        private AAssociateRQ GetAssociateRQ()
        {
            AAssociateRQ rq = new AAssociateRQ(this.CallingAE, this.CalledAE);

            DcmPresentationContext ctx1 = new DcmPresentationContext(DcmUID.CGetSOP);
            ctx1.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID));
            ctx1.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRBigEndian.UID));
            ctx1.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRLittleEndian.UID));
            rq.Add(ctx1);

            DcmPresentationContext ctx2 = new DcmPresentationContext(DcmUID.MRImageStrage);
            ctx2.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID));
            ctx2.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRBigEndian.UID));
            ctx2.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRLittleEndian.UID));
            rq.Add(ctx2);

            DcmPresentationContext ctx3 = new DcmPresentationContext(DcmUID.CTImageStrage);
            ctx3.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID));
            ctx3.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRBigEndian.UID));
            ctx3.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRLittleEndian.UID));
            rq.Add(ctx3);

            return rq;
        }

        private DcmDimse CreateDimse(ushort messageID, UInt32 maxPduLen, DcmAcceptedPresentationContext context)
        {
            DcmCommand cmd = DcmCommand.CreateReqCommnad(context.TransferSyntax, messageID, DcmCommand.eCommandField.CGetReq, DcmUID.CGetSOP, DcmCommand.ePriority.Medium, true);

            cmd.WriteLog("!!!!");
            return new DcmDimse(context.TransferSyntax, maxPduLen, context.ID, cmd.Bytes, criteria.Bytes);
        }

        #endregion Private Methods
    }
}
