/*
 * Integration tests that run the library's DICOM client jobs (echo, find, move, get, store) and
 * its DcmServer against dcmtk peers on loopback, supplied by the DcmtkPeers class fixture. Each
 * test gets its own temporary directory, created in the constructor and deleted in Dispose, which
 * also stops any server that StartServer created. SCU runs and client connects go through the Run
 * and Bounded helpers, so a hung association fails the test against DcmtkPeers.Timeout instead of
 * blocking the run. The server tests drive DcmServer with dcmtk tools or with raw PDU bytes
 * written to a socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Themisto.Data;
using Themisto.IO;
using Themisto.Network;
using Themisto.Network.PDU;
using Themisto.Network.SCP;
using Themisto.Network.SCU;
using Themisto.Network.SCU.Criteria;
using Xunit;

namespace Themisto.Tests
{
    /// <summary>
    /// DICOM network jobs against Debian's dcmtk on 127.0.0.1 (see DcmtkPeers).
    /// </summary>
    public class NetworkTests : IClassFixture<DcmtkPeers>, IDisposable
    {
        /// <summary>
        /// With IClassFixture, xUnit builds one DcmtkPeers and hands it to every test in this
        /// class, so its ports, AE titles and files are shared.
        /// </summary>
        private readonly DcmtkPeers peers;
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a distinct folder
        /// named from a dash-free GUID.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "themisto-net-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set only by StartServer; when it stays null, Dispose has no server to stop.
        /// </summary>
        private DcmServer server;

        public NetworkTests(DcmtkPeers peers)
        {
            this.peers = peers;
            Directory.CreateDirectory(dir);
            // as the program does at start
            DcmDictionary.Load();
        }

        public void Dispose()
        {
            // Stop runs on a task so a stop that never returns fails the test after the timeout
            // instead of hanging it.
            if (server != null)
                Assert.True(Task.Run(() => server.Stop()).Wait(DcmtkPeers.Timeout), "DcmServer.Stop did not end");
            Directory.Delete(dir, true);
        }

        #region helpers

        /// <summary>
        /// Collects every file the server reports; the concurrent queue lets server callbacks
        /// enqueue while the test thread reads.
        /// </summary>
        private class Receiver : SCP.ISCPEventReceiver
        {
            public readonly ConcurrentQueue<DcmFile> Files = new ConcurrentQueue<DcmFile>();

            public void OnFileReceive(string originatorAE, ushort? originatorMsgID, DcmFile file)
            {
                Files.Enqueue(file);
            }
        }

        /// <summary>Runs the SCU as its callers do (Run(true)), bounded by the timeout.</summary>
        private static void Run(Themisto.Network.SCU.SCU scu)
        {
            // Run(true) blocks until the job ends; if the wait times out the task is left running
            // and only the assertion fails.
            Assert.True(Task.Run(() => scu.Run(true)).Wait(DcmtkPeers.Timeout), "SCU did not end");
        }

        /// <summary>Calls f, bounded by the timeout.</summary>
        private static T Bounded<T>(Func<T> f)
        {
            var task = Task.Run(f);
            // An exception thrown by f surfaces here from Wait, so Result below is read only after
            // a finished, successful call.
            Assert.True(task.Wait(DcmtkPeers.Timeout), "call did not end");
            return task.Result;
        }

        private Receiver StartServer(int port)
        {
            var receiver = new Receiver();
            server = new DcmServer(receiver);
            // Binds to loopback only; the next assertion expects Start to leave the server Running
            // by the time it returns.
            server.Start(port, "127.0.0.1");
            Assert.Equal(DcmServer.ServerState.Running, server.Status);
            return receiver;
        }

        private static SeriesCriteria Series()
        {
            // Pins both UIDs so queries address the fixture's one series.
            return new SeriesCriteria { StudyInstanceUID = DcmtkPeers.StudyUID, SeriesInstanceUID = DcmtkPeers.SeriesUID };
        }

        #endregion

        #region association

        [Fact]
        public void Association_AcceptedAndReleased()
        {
            // Calling AE first, called AE second; the server tests below pass "PEER" and OwnAE in
            // the same order.
            var rq = new AAssociateRQ(DcmtkPeers.OwnAE, DcmtkPeers.QrAE);
            // a context made from UID strings, one of them no transfer syntax: it is left out
            rq.Add(new DcmPresentationContext(DcmUID.CFindSOP.UID, new[] { "1.2.3.4", DcmUID.ExplicitVRLittleEndian.UID }));
            using (var client = new DcmClient("127.0.0.1", peers.QrPort, rq))
            {
                var result = Bounded(() => client.Connect());
                Assert.Equal(DcmAssociateResult.eState.Success, result.Status);
                // The result also holds a Verification context, which this test never adds,
                // accepted with Implicit VR Little Endian.
                Assert.Equal(DcmUID.ImplicitVRLittleEndian.UID, result[DcmUID.VerificationSOPClass.UID].TransferSyntax.Uid);
                Assert.Equal(DcmUID.ExplicitVRLittleEndian.UID, result[DcmUID.CFindSOP.UID].TransferSyntax.Uid);
                // The maximum PDU length reported by the peer in its accept.
                Assert.Equal(16384u, result.MaxPduLength);
                Assert.True(Task.Run(() => client.Close()).Wait(DcmtkPeers.Timeout));
                Assert.Equal(DcmStatus.STA_IDLE, client.Status);
            }
        }

        [Fact]
        public void Association_RejectedCalledAE_And_RefusedConnection()
        {
            // The QR peer does not know the called AE "WRONG", so it rejects the association and
            // ErrorString carries the reason's enum name.
            var rejected = new CEchoClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, "WRONG");
            Run(rejected);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Fail, rejected.Status);
            Assert.Contains(AAssociateRJ.eReason.Called_AE_Title_Not_Recognized.ToString(), rejected.ErrorString);

            // No process listens on a fresh free port, so the TCP connect is refused; that ends as
            // Fail, not Abort.
            var refused = new CEchoClient("127.0.0.1", DcmtkPeers.FreePort(), DcmtkPeers.OwnAE, DcmtkPeers.QrAE);
            Run(refused);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Fail, refused.Status);
        }

        [Fact]
        public void Association_AbortedByPeer_And_ByServerStop()
        {
            // storescp aborts on the C-STORE-RQ: the service-user's A-ABORT ends the store
            int abortPort = DcmtkPeers.FreePort();
            // The output folder is quoted so a temp path with spaces stays one argument.
            using (var peer = Dcmtk.Start("storescp", "--abort-after -aet " + DcmtkPeers.StoreAE + " -od \"" + dir + "\" " + abortPort))
            {
                try
                {
                    DcmtkPeers.WaitListening(abortPort);
                    var files = new List<DcmFile> { new DcmFile(peers.Files[0]), new DcmFile(peers.Files[1]) };
                    var scu = new Themisto.Network.SCU.CStoreClient("127.0.0.1", abortPort, DcmtkPeers.OwnAE, DcmtkPeers.StoreAE, files);
                    Run(scu);
                    Assert.Equal(Themisto.Network.SCU.SCU.State.Abort, scu.Status);
                    Assert.Contains(AAbort.eSource.Service_User.ToString(), scu.ErrorString);
                }
                finally
                {
                    // Runs in finally so the storescp process never outlives the test, even when
                    // an assertion throws.
                    peer.Kill();
                    peer.WaitForExit(5000);
                }
            }


            int port = DcmtkPeers.FreePort();
            StartServer(port);
            var aborted = new ManualResetEventSlim();
            // Starts as Reserved so the later check proves the handler really ran and set the
            // source.
            AAbort.eSource source = AAbort.eSource.Reserved;
            using (var client = new DcmClient("127.0.0.1", port, new AAssociateRQ("PEER", DcmtkPeers.OwnAE)))
            {
                // The handler records the abort source and releases the wait below.
                client.AbortHandle += (s, r) => { source = s; aborted.Set(); };
                Assert.Equal(DcmAssociateResult.eState.Success, Bounded(() => client.Connect()).Status);

                // Stopping the server while an association is open must abort it from the provider
                // side.
                Assert.True(Task.Run(() => server.Stop()).Wait(DcmtkPeers.Timeout));
                Assert.True(aborted.Wait(DcmtkPeers.Timeout));
                Assert.Equal(AAbort.eSource.Service_Provider, source);
                Assert.Equal(DcmServer.ServerState.Stop, server.Status);
            }
        }

        #endregion

        #region jobs

        [Fact]
        public void CEcho_Success()
        {
            var scu = new CEchoClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE);
            Run(scu);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, scu.Status);
        }

        [Fact]
        public void CFind_StudyAndSeriesLevel()
        {
            var studies = new CFindClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE, new StudyCriteria());
            Run(studies);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, studies.Status);
            // An empty StudyCriteria matches all, and the QR peer holds two studies.
            Assert.Equal(2, studies.Response.Count);
            // Tag (0020,000D) is the Study Instance UID.
            Assert.Contains(DcmtkPeers.StudyUID, studies.Response.Select(o => o[0x0020, 0x000D].GetString()));

            var series = new CFindClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE, new SeriesCriteria { StudyInstanceUID = DcmtkPeers.StudyUID });
            Run(series);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, series.Status);
            // Tag (0020,000E) is the Series Instance UID; the study has exactly one series.
            Assert.Equal(DcmtkPeers.SeriesUID, Assert.Single(series.Response)[0x0020, 0x000E].GetString());

            // both studies are of 2020-01-01
            var dated = new CFindClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE, new StudyCriteria { StudyDate = new DcmRange<DateTime?>(new DateTime(2021, 1, 1), null) });
            // The range runs from 2021-01-01 with an open end, so a 2020 study cannot match and
            // the response is empty.
            Run(dated);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, dated.Status);
            Assert.Empty(dated.Response);
        }

        [Fact]
        public void CFind_StopsAtMaxResult_And_Cancel()
        {
            // MaxResult 1 still ends as Success, with one response kept.
            var limited = new CFindClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE, new StudyCriteria { MaxResult = 1 });
            Run(limited);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, limited.Status);
            Assert.Single(limited.Response);

            var canceled = new CFindClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE, new StudyCriteria());
            // Run(false) returns without waiting, which lets Cancel reach the job while it is
            // still running.
            canceled.Run(false);
            canceled.Cancel();
            // Polls IsRunnig until the job ends or the timeout passes.
            Assert.True(SpinWait.SpinUntil(() => !canceled.IsRunnig, DcmtkPeers.Timeout));
            Assert.Equal(Themisto.Network.SCU.SCU.State.Cancel, canceled.Status);
        }

        [Fact]
        public void CMove_SeriesToOwnServer()
        {
            // The moved files arrive at a DcmServer on peers.OwnPort, so it must be listening
            // before the move starts.
            var receiver = StartServer(peers.OwnPort);
            var scu = new CMoveClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE, Series());
            var results = new List<CMoveClient.MoveResult>();
            scu.MoveResponseChangeHandle += r => results.Add(r);
            Run(scu);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, scu.Status);
            // The final progress event reports both instances of the series as completed.
            Assert.Equal(2, results.Last().Completed);
            // Instance UIDs are the series UID plus ".1" and ".2"; sorting removes any dependence
            // on arrival order.
            Assert.Equal(new[] { DcmtkPeers.SeriesUID + ".1", DcmtkPeers.SeriesUID + ".2" }, receiver.Files.Select(o => o.SOPInstanceUID).OrderBy(o => o));
        }

        [Fact]
        public void CGet_SeriesIntoStoreFolder()
        {
            // C-GET brings the instances back over the same association and writes them into dir.
            var scu = new CGetClient("127.0.0.1", peers.QrPort, DcmtkPeers.OwnAE, DcmtkPeers.QrAE, Series(), dir);
            Run(scu);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, scu.Status);
            Assert.Equal(2, scu.Response.Count);
            var stored = Directory.GetFiles(dir).Select(o => new DcmFile(o).SOPInstanceUID).OrderBy(o => o);
            Assert.Equal(new[] { DcmtkPeers.SeriesUID + ".1", DcmtkPeers.SeriesUID + ".2" }, stored);
        }

        [Fact]
        public void CStore_FilesToStorescp()
        {
            var files = peers.Files.Select(o => new DcmFile(o)).ToList();
            var scu = new Themisto.Network.SCU.CStoreClient("127.0.0.1", peers.StorePort, DcmtkPeers.OwnAE, DcmtkPeers.StoreAE, files);
            var counts = new List<int>();
            var items = new List<Themisto.Network.SCU.CStoreClient.StoreItem.State>();
            scu.ResultStatusChangeHandle += r => counts.Add(r.ResultCount);
            scu.FileStatusChangeHandle += i => items.Add(i.Status);
            Run(scu);
            Assert.Equal(Themisto.Network.SCU.SCU.State.Success, scu.Status);
            // ResultCount rises by one per stored file, so three events mean three files in
            // peers.Files.
            Assert.Equal(new[] { 1, 2, 3 }, counts);
            Assert.All(items, o => Assert.Equal(Themisto.Network.SCU.CStoreClient.StoreItem.State.succeed, o));
            // StoreDir is the folder where the storescp peer writes what it receives.
            var stored = Directory.GetFiles(peers.StoreDir).Select(o => new DcmFile(o).SOPInstanceUID);
            Assert.Equal(files.Select(o => o.SOPInstanceUID).OrderBy(o => o), stored.OrderBy(o => o));
        }

        [Fact]
        public void Server_AnswersEchoscuAndStorescu()
        {
            int port = DcmtkPeers.FreePort();
            var receiver = StartServer(port);
            // echoscu checks that the server accepts an association addressed to OwnAE before the
            // store is tried.
            Dcmtk.Run("echoscu", "-aet PEER -aec " + DcmtkPeers.OwnAE + " 127.0.0.1 " + port);
            Dcmtk.Run("storescu", "-R -aet PEER -aec " + DcmtkPeers.OwnAE + " 127.0.0.1 " + port + " \"" + peers.Files[0] + "\"");
            // Exactly one file arrives, from the single storescu call.
            var file = Assert.Single(receiver.Files);
            Assert.Equal(DcmtkPeers.SeriesUID + ".1", file.SOPInstanceUID);
            Assert.Equal(DcmtkPeers.StudyUID, file.StudyInstanceUID);
        }

        [Fact]
        public void Server_RejectsUnsupportedProtocolVersion()
        {
            int port = DcmtkPeers.FreePort();
            StartServer(port);
            byte[] rq = new AAssociateRQ("PEER", DcmtkPeers.OwnAE).Bytes;
            // An A-ASSOCIATE-RQ PDU holds the type in byte 0, the length in bytes 2 to 5 and the
            // protocol version in bytes 6 and 7, so byte 7 is the version's low byte.
            rq[7] = 0x02; // protocol version 2
            using (var tcp = new System.Net.Sockets.TcpClient())
            {
                // Without a receive timeout, a missing reply would block ReadExactly indefinitely.
                tcp.ReceiveTimeout = (int)DcmtkPeers.Timeout.TotalMilliseconds;
                tcp.Connect(System.Net.IPAddress.Loopback, port);
                var stream = tcp.GetStream();
                stream.Write(rq, 0, rq.Length);
                // An A-ASSOCIATE-RJ is 10 bytes: a 6-byte header, then reserved, result, source
                // and reason bytes.
                byte[] rj = new byte[10];
                stream.ReadExactly(rj, 0, rj.Length);
                Assert.Equal(AAssociateRJ.TypeID, rj[0]);
                // The body starts after the 6-byte header, so parsing begins at offset 6 for 4
                // bytes.
                var parsed = new AAssociateRJ(new MemoryStream(rj, 6, 4));
                Assert.Equal(AAssociateRJ.eResult.Permanent, parsed.Result);
                Assert.Equal(AAssociateRJ.eSource.Service_Provider_ACSE, parsed.Source);
                Assert.Equal(AAssociateRJ.eReason.Protocol_Version_Not_Supported, parsed.Reason);
            }
        }

        #endregion
    }
}
