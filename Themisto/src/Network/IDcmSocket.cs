/*
 * Declares a socket contract with host, port and send and receive timeouts, connect and close
 * calls, a Connected flag, and a NetworkStream for reading and writing.
 */
using System.Net.Sockets;

namespace Themisto.Network
{
    public interface IDcmSocket
    {
        bool Connected { get; }
        int RcvTimeOut { get; set; }
        int SndTimeOut { get; set; }
        string Host { get; set; }
        int Port { get; set; }
        void Connect();
        void Close();
        NetworkStream GetStream();
    }
}
