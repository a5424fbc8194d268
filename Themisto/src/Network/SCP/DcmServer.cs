/*
 * Accepts TCP connections on a port and optional local address, wrapping each in a
 * DcmConnectedClient that reports to the shared ISCPEventReceiver. Start first stops any previous
 * listener. It then runs one background task that accepts clients into _ScpList keyed by ThreadID,
 * and another that drops clients whose status is STA_IDLE every five seconds. Stop closes the
 * listener, waits for the accept task, terminates every client and waits for the sweep task. State
 * changes are reported through ServerStatusChangeHandle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Themisto.Common;

namespace Themisto.Network.SCP
{
    public class DcmServer
    {
        public enum ServerState
        {
            Stop = 0x00,
            Running,
            ErrorHappend,
        }

        public int Port { get; private set; }
        public string Nic { get; private set; }
        public ServerState Status { get; private set; }

        public delegate void ServerStatusChangeHandler(ServerState state);
        /// <summary>
        /// Invoked by SetStatus only when the state actually changes; it may run on the accept
        /// task's thread when that task hits an error.
        /// </summary>
        public ServerStatusChangeHandler ServerStatusChangeHandle;

        /// <summary>
        /// Connected clients keyed by ThreadID, shared by both tasks and Stop; each change or
        /// enumeration takes a lock on the dictionary itself.
        /// </summary>
        private Dictionary<int, DcmConnectedClient> _ScpList = new Dictionary<int, DcmConnectedClient>();
        private SCP.ISCPEventReceiver _IEventReceiver;
        private TcpListener _Listener;
        private Task _ListenTask;
        private Task _ClientCheckTask;
        /// <summary>
        /// Milliseconds between idle sweeps.
        /// </summary>
        private int _ClientCheckinterval = 5000;

        public DcmServer(SCP.ISCPEventReceiver eventReceiver)
        {
            Status = ServerState.Stop;
            _IEventReceiver = eventReceiver;
        }

        public void Start(int port, string nic = null)
        {
            try
            {
                // Calling Stop first lets Start be called again on a running server without
                // leaving the old listener bound.
                Stop();
                // A null or empty nic listens on every interface; otherwise nic must parse as an
                // IP address, and a parse failure is reported through the catch below.
                IPAddress address = string.IsNullOrEmpty(nic) ? IPAddress.Any : IPAddress.Parse(nic);
                _Listener = new TcpListener(address, port);
                _Listener.Start();
                _ListenTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // AcceptTcpClient blocks until a connection arrives; a client whose
                            // ThreadID is already present replaces the old entry.
                            var client = DcmConnectedClient.GetInstance(_Listener.AcceptTcpClient(), _IEventReceiver);
                            lock (_ScpList)
                                _ScpList[client.ThreadID] = client;
                        }
                    }
                    catch (DcmException e)
                    {
                        this.SetStatus(ServerState.ErrorHappend);
                        NetworkLogger.Logger.Error(e);
                    }
                    catch (SocketException se)
                    {
                        // Interrupted is treated as an ordinary shutdown caused by Stop closing
                        // the listener, so the status is left for Stop to set.
                        if (se.SocketErrorCode != SocketError.Interrupted)
                        {
                            this.SetStatus(ServerState.ErrorHappend);
                            NetworkLogger.Logger.Error(se);
                        }
                    }
                });

                _ClientCheckTask = Task.Factory.StartNew(() =>
                    {
                        // The loop keeps running after Stop clears _Listener until the sweep has
                        // removed every client, so it ends only once all clients have reached
                        // STA_IDLE.
                        while (_Listener != null || _ScpList.Count != 0)
                        {
                            Thread.Sleep(_ClientCheckinterval);
                            lock (_ScpList)
                            {
                                // Keys are copied with ToList before removal because the
                                // dictionary cannot be changed while it is enumerated.
                                foreach (var key in _ScpList.Where(o => o.Value.Status == DcmStatus.STA_IDLE).Select(o => o.Key).ToList())
                                {
                                    _ScpList.Remove(key);
                                }
                            }
                        }
                    });
                SetStatus(ServerState.Running);
            }
            catch (Exception e)
            {
                SetStatus(ServerState.ErrorHappend);
                NetworkLogger.Logger.Error(e);
                // Any start-up failure is logged, sets the state to ErrorHappend and is rethrown
                // as DcmException with LocalServerError and the original message.
                throw new DcmException(ErrorCode.LocalServerError, e.Message);
            }
        }

        public void Stop()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the accept
            // task so the Wait below can return.
            lock (this)
            {
                if (_Listener != null)
                {
                    _Listener.Stop();
                    _Listener = null;
                    if (_ListenTask != null)
                    {
                        _ListenTask.Wait();
                        _ListenTask = null;
                    }
                }
                lock (_ScpList)
                {
                    foreach (var item in _ScpList)
                    {
                        item.Value.Terminate();
                    }
                }
            }

            // Waits for the sweep loop, so Stop returns only after every client has been removed
            // as idle.
            if (_ClientCheckTask != null)
            {
                _ClientCheckTask.Wait();
            }
            SetStatus(ServerState.Stop);
        }

        private void SetStatus(ServerState state)
        {
            // Repeated calls with the same state raise no event.
            if (this.Status != state)
            {
                this.Status = state;
                if (ServerStatusChangeHandle != null)
                {
                    ServerStatusChangeHandle(state);
                }
            }
        }
    }
}
