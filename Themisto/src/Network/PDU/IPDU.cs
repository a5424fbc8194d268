/*
 * Declares contracts for protocol data units and presentation contexts, each exposing an ID byte
 * and serialized bytes, plus a PduType that tells WriteLog whether to log from the server or
 * client side.
 */
namespace Themisto.Network.PDU
{
    public interface IPDU
    {
        byte ID { get; }
        byte[] Bytes { get; }

        void WriteLog(PduType type);
    }

    public interface IPresentationContext
    {
        byte[] Bytes { get; }
        byte ID { get; }
        Data.DcmUID AbstractSyntax { get; }

        string Dump();
    }

    public enum PduType
    {
        Server,
        Client
    }
}
