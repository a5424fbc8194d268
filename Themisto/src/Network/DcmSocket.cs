/*
 * Wraps a TcpClient. Host, port and timeouts are set first, Connect opens a fresh connection using
 * them, and GetStream hands out streams over the open socket until Close.
 */
using System.Net.Sockets;

namespace Themisto.Network
{
    public class DcmSocket : IDcmSocket
    {
        private TcpClient tcp;

        public bool Connected
        {
            get { return tcp != null && tcp.Connected; }
        }

        public int RcvTimeOut { get; set; }
        public int SndTimeOut { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }

        public DcmSocket(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public void Connect()
        {
            // A new TcpClient is made on each Connect and the timeouts are copied before
            // connecting, so later changes to RcvTimeOut or SndTimeOut do not reach an open
            // connection.
            tcp = new TcpClient();
            tcp.ReceiveTimeout = RcvTimeOut;
            tcp.SendTimeout = SndTimeOut;
            tcp.Connect(Host, Port);
        }

        public void Close()
        {
            if (tcp != null)
            {
                tcp.Close();
            }
        }

        /// <summary>
        /// A new stream for each PDU : the stream does not own the socket, closing it keeps the connection.
        /// </summary>
        public NetworkStream GetStream()
        {
            if (!Connected)
            {
                // Callers get null rather than an exception when not connected and must check for
                // it.
                return null;
            }
            return new NetworkStream(tcp.Client, false);
        }
    }
}
