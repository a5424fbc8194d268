/*
 * Turns the outcome of an association request into a single result: an accept PDU gives Success or
 * NoneAcceptance depending on whether any presentation context was accepted, a reject PDU gives
 * Rejected, and an exception gives Error. The accepted contexts are then looked up by abstract
 * syntax UID or by context ID to find the context ID and transfer syntax to use.
 */
using System.Collections.Generic;
using System.Linq;
using Themisto.Data;
using Themisto.Network.PDU;

namespace Themisto.Network
{
    public class DcmAssociateResult
    {
        public enum eState
        {
            Success,
            NoneAcceptance,
            Rejected,
            Error
        }

        public uint MaxPduLength { get; private set; }
        public eState Status { get; private set; }
        public List<DcmAcceptedPresentationContext> AcceptedPresentationContext { get; private set; }
        public string ErrorString { get; private set; }

        public DcmAcceptedPresentationContext this[string uid]
        {
            get
            {
                // Returns the first accepted context whose abstract syntax matches, or null if
                // there is none.
                return AcceptedPresentationContext.Where(o => o.AbstractSyntax.UID == uid).FirstOrDefault();
            }
        }

        public DcmAssociateResult(AAssociateRQ req, AAssociateAC res)
        {
            this.AcceptedPresentationContext = new List<DcmAcceptedPresentationContext>();
            // Only contexts whose reason is Acceptance are kept. Rejected ones are dropped, so an
            // accept PDU that rejects every context yields NoneAcceptance.
            foreach (KeyValuePair<byte, IPresentationContext> item in res.AcceptedPresentationContexts)
            {
                var pci = item.Value as DcmAcceptedPresentationContext;
                if (pci.Reason == DcmAcceptedPresentationContext.eReason.Acceptance)
                    this.AcceptedPresentationContext.Add(pci);
            }

            this.Status = this.AcceptedPresentationContext.Any() ? eState.Success : eState.NoneAcceptance;
            this.MaxPduLength = res.MaxPduLength;
        }

        public DcmAssociateResult(AAssociateRJ reject)
        {
            this.AcceptedPresentationContext = new List<DcmAcceptedPresentationContext>();
            this.Status = eState.Rejected;
            // The reason enum's name becomes the error text. MaxPduLength stays 0.
            this.ErrorString = reject.Reason.ToString();
        }
        public DcmAssociateResult(System.Exception ex)
        {
            this.ErrorString = ex.Message;
            this.Status = eState.Error;
        }

        /// <summary>
        /// Reads the ID from the indexer's result, so uid is expected to have an accepted context.
        /// </summary>
        public byte GetPresentationContextID(string uid)
        {
            DcmAcceptedPresentationContext context = this[uid];
            return context.ID;
        }

        /// <summary>
        /// Looks up by presentation-context ID and returns null when no accepted context has that
        /// ID.
        /// </summary>
        public DcmTransferSyntax GeTransferSyntax(byte precID)
        {
            DcmTransferSyntax transferSyntax = null;
            DcmAcceptedPresentationContext context = AcceptedPresentationContext.Where(o => o.ID == precID).FirstOrDefault();
            if (context != null)
            {
                transferSyntax = context.TransferSyntax;
            }
            return transferSyntax;
        }
    }
}
