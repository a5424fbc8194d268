/*
 * Sycorax's DICOM network jobs against dcmtk peers on 127.0.0.1 (the Themisto tests' DcmtkPeers):
 * study and series queries (FindStudyClient, FindSeriesClient) and series retrieval
 * (CSeriesMoveClient with FileSaver, files arriving through ScpServer) against dcmqrscp, and
 * ScpServer receiving from storescu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Themisto.IO;
using Themisto.Network.SCU.Criteria;
using Sycorax.DICOM;
using Sycorax.Model;
using Sycorax.Threads;
using Themisto.Tests;
using Xunit;

namespace Sycorax.Tests.Network
{
    /// <summary>
    /// Every test runs against the dcmtk peers shared through the class fixture: QrPort and QrAE
    /// reach the query/retrieve archive, OwnPort and OwnAE are the move destination the archive
    /// sends instances to, and FreePort gives a port no peer listens on.
    /// </summary>
    public class PacsTests : IClassFixture<DcmtkPeers>
    {
        /// <summary>
        /// A second study and series held by the archive besides DcmtkPeers.StudyUID; its one
        /// instance has the SOP UID MRSeriesUID + ".1".
        /// </summary>
        private const string MRStudyUID = "1.2.826.0.1.3680043.2.1143.2";
        private const string MRSeriesUID = "1.2.826.0.1.3680043.2.1143.2.1";

        private readonly DcmtkPeers peers;

        public PacsTests(DcmtkPeers peers)
        {
            this.peers = peers;
        }

        /// <summary>
        /// CSeriesMoveClient takes the archive as one ServerInfo, whereas the find clients take
        /// CalledAE, Host and Port as separate properties.
        /// </summary>
        private NetworkSettingManager.ServerInfo Pacs(int port)
        {
            return new NetworkSettingManager.ServerInfo("archive", DcmtkPeers.QrAE, "127.0.0.1", port, false);
        }

        /// <summary>Starts a job and waits (at most 60 s) until it has stopped with a result.</summary>
        private static void RunToEnd(IRunable job)
        {
            // Both flags are polled because a job that Run has only just started may not report
            // IsRunning yet; also requiring a Result other than None keeps such a job from
            // counting as finished.
            job.Run();
            DateTime limit = DateTime.Now.AddSeconds(60);
            while (job.IsRunning || job.Result == RunResult.None)
            {
                // A failed assertion ends the test with a message instead of letting it hang on a
                // job that never stops.
                Assert.True(DateTime.Now < limit, "job did not finish");
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits (at most 15 s) until the condition holds.</summary>
        private static void WaitFor(Func<bool> condition)
        {
            // Used for ScpServer callbacks, which arrive on the server's threads after storescu
            // has returned.
            DateTime limit = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < limit, "condition not met in time");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Narrows a move to one series of one study; CSeriesMoveClient takes a list of these as
        /// ICriteria.
        /// </summary>
        private static SeriesCriteria Series(string study, string series)
        {
            SeriesCriteria criteria = new SeriesCriteria();
            criteria.StudyInstanceUID = study;
            criteria.SeriesInstanceUID = series;
            return criteria;
        }

        /// <summary>
        /// DICOM pads string values to even length with a trailing space or NUL, so both are
        /// trimmed before comparing.
        /// </summary>
        private static string Value(Themisto.Data.DcmDataset ds, ushort group, ushort element)
        {
            return ds[group, element].GetString().TrimEnd('\0', ' ');
        }

        [Fact]
        public void FindStudyClient_ReturnsTheStudiesMatchingTheCriteria()
        {
            FindStudyClient client = new FindStudyClient();
            client.CallingAE = "SYCORAX";
            client.CalledAE = DcmtkPeers.QrAE;
            client.Host = "127.0.0.1";
            client.Port = peers.QrPort;
            // Only PatientID is set, and Assert.Single then requires the archive to hold exactly
            // one study for PID1.
            client.Criteria = new StudyCriteria() { PatientID = "PID1" };

            RunToEnd(client);

            Assert.True(client.Result == RunResult.Success, client.Result + ": " + client.ErrorString);
            var study = Assert.Single(client.Studies);
            Assert.Equal(DcmtkPeers.StudyUID, Value(study, 0x0020, 0x000D));
            Assert.Equal("PID1", Value(study, 0x0010, 0x0020));
        }

        [Fact]
        public void FindStudyClient_FailsWithAnErrorWhenTheArchiveIsUnreachable()
        {
            FindStudyClient client = new FindStudyClient();
            client.CallingAE = "SYCORAX";
            client.CalledAE = DcmtkPeers.QrAE;
            client.Host = "127.0.0.1";
            // Nothing listens on this port, so the association fails; the client must still reach
            // Fail with a message and leave Studies empty rather than null.
            client.Port = DcmtkPeers.FreePort();

            RunToEnd(client);

            Assert.Equal(RunResult.Fail, client.Result);
            Assert.False(string.IsNullOrEmpty(client.ErrorString));
            Assert.Empty(client.Studies);
        }

        [Fact]
        public void FindSeriesClient_CollectsTheSeriesOfEveryCriteria()
        {
            FindSeriesClient client = new FindSeriesClient();
            client.CallingAE = "SYCORAX";
            client.CalledAE = DcmtkPeers.QrAE;
            client.Host = "127.0.0.1";
            client.Port = peers.QrPort;
            // One criteria per study: Series must gather the results of both queries, and since
            // their order is not fixed, the UIDs are sorted before comparing.
            client.Criterias.Add(new SeriesCriteria() { StudyInstanceUID = DcmtkPeers.StudyUID });
            client.Criterias.Add(new SeriesCriteria() { StudyInstanceUID = MRStudyUID });

            RunToEnd(client);

            Assert.True(client.Result == RunResult.Success, client.Result + ": " + client.ErrorString);
            Assert.Equal(
                new[] { DcmtkPeers.SeriesUID, MRSeriesUID },
                client.Series.Select(ds => Value(ds, 0x0020, 0x000E)).OrderBy(s => s).ToArray());

            // a cancel before the run queries no criteria at all
            client.Cancel();
            // Rerunning the same client after Cancel must end Canceled, and the two series of the
            // earlier run must not remain in Series.
            RunToEnd(client);
            Assert.Equal(RunResult.Canceled, client.Result);
            Assert.Empty(client.Series);
        }

        [Fact]
        public void CSeriesMoveClient_SavesTheMovedSeriesThroughTheStorageServer()
        {
            // A folder unique to this run, so files left by other runs cannot satisfy the
            // File.Exists checks below.
            string root = Path.Combine(peers.Dir, "moved-" + Guid.NewGuid().ToString("N"));
            List<DcmFile> toDefault = new List<DcmFile>();
            ScpServer scp = new ScpServer((ae, id, file) => toDefault.Add(file), null);
            // The server must already listen when the move starts, because the archive opens its
            // own C-STORE association to the destination during the C-MOVE.
            scp.Start(peers.OwnPort);
            try
            {
                FileSaver saver = new FileSaver(root);
                CSeriesMoveClient client = new CSeriesMoveClient(saver, scp,
                    new ICriteria[] { Series(DcmtkPeers.StudyUID, DcmtkPeers.SeriesUID), Series(MRStudyUID, MRSeriesUID) }, Pacs(peers.QrPort), DcmtkPeers.OwnAE);
                List<CSeriesMoveClient.SeriesDownloadResult> progress = new List<CSeriesMoveClient.SeriesDownloadResult>();
                // Each response event is recorded; the final check needs one reporting both series
                // complete.
                client.MoveResponseChangeHandle += r => progress.Add(r);

                RunToEnd(client);

                Assert.True(client.Result == RunResult.Success, client.Result + ": " + client.ErrorString);
                Assert.False(saver.HasError, string.Join("\n", saver.ErrorStrings));
                foreach (var sop in new[] { Tuple.Create(DcmtkPeers.SeriesUID, DcmtkPeers.SeriesUID + ".1"), Tuple.Create(DcmtkPeers.SeriesUID, DcmtkPeers.SeriesUID + ".2"), Tuple.Create(MRSeriesUID, MRSeriesUID + ".1") })
                {
                    // FileSaver's layout: one folder per series UID under the root, one file per
                    // SOP Instance UID.
                    string path = string.Format("{0}\\{1}\\{2}.dcm", root, sop.Item1, sop.Item2);
                    Assert.True(File.Exists(path), path);
                    Assert.Equal(sop.Item2, new DcmFile(path).GetStringValue(0x0008, 0x0018, null).TrimEnd('\0', ' '));
                }
                // the move's own handler takes the files; the server's default handler gets none
                Assert.Empty(toDefault);
                // TotalSeriesCount matches the two criteria passed to the client.
                Assert.Contains(progress, r => r.TotalSeriesCount == 2 && r.CompleateSeriesCount == 2);
            }
            finally
            {
                // Stopped in finally so OwnPort is released even when an assertion fails.
                scp.Stop();
            }
        }

        [Fact]
        public void CSeriesMoveClient_FailsAndPassesNothingOnWhenTheArchiveRefusesTheMove()
        {
            List<List<DcmFile>> batches = new List<List<DcmFile>>();
            // The receiver only records batches, so an empty list proves nothing was passed on
            // after the refusal.
            RecordingReceiver receiver = new RecordingReceiver(batches);
            // the archive does not know this destination, so it refuses the move
            CSeriesMoveClient client = new CSeriesMoveClient(receiver, new ScpServer(null, null),
                new ICriteria[] { Series(DcmtkPeers.StudyUID, DcmtkPeers.SeriesUID) }, Pacs(peers.QrPort), "NOWHERE");
            client.MoveResponseChangeHandle += r => { };

            RunToEnd(client);

            Assert.Equal(RunResult.Fail, client.Result);
            Assert.Empty(batches);
        }

        [Fact]
        public void ScpServer_GivesReceivedFilesToItsHandlersElseToTheDefault()
        {
            // A fresh port, separate from OwnPort, which the move test's server uses.
            int port = DcmtkPeers.FreePort();
            // The fixture file whose SOP UID is MRSeriesUID + ".1", as checked below.
            string file = peers.Files[2];
            // storescu calls with AE STORESCU and addresses SYCORAX on loopback.
            string storescu = "-aet STORESCU -aec SYCORAX 127.0.0.1 " + port + " \"" + file + "\"";
            List<DcmFile> toDefault = new List<DcmFile>();
            List<DcmFile> toHandler = new List<DcmFile>();
            // Kept in a variable so the same delegate can be removed again later.
            ScpServer.SCPEventHander.DcmFileReceiveHandle handler = (ae, id, f) => toHandler.Add(f);
            ScpServer scp = new ScpServer((ae, id, f) => toDefault.Add(f), null);
            scp.Start(port);
            try
            {
                // First send, with no handler added: the file goes to the default handler.
                Dcmtk.Run("storescu", storescu);
                WaitFor(() => toDefault.Count == 1);
                var received = Assert.Single(toDefault);
                Assert.Equal(MRSeriesUID + ".1", received.GetStringValue(0x0008, 0x0018, null).TrimEnd('\0', ' '));

                scp.AddHandler(handler);
                // With a handler added, the file goes to it alone and the default list stays at
                // one.
                Dcmtk.Run("storescu", storescu);
                WaitFor(() => toHandler.Count == 1);
                Assert.Single(toDefault);

                scp.RemoveHandler(handler);
                // After removal the default handler takes files again, and the handler list stays
                // at one.
                Dcmtk.Run("storescu", storescu);
                WaitFor(() => toDefault.Count == 2);
                Assert.Single(toHandler);
            }
            finally
            {
                scp.Stop();
            }
        }

        /// <summary>Receiver that only records the batches it is given.</summary>
        private class RecordingReceiver : IDcmReceiver
        {
            private List<List<DcmFile>> batches;
            public RecordingReceiver(List<List<DcmFile>> batches) { this.batches = batches; }
            public string StatuString { get; set; }
            public string[] ErrorStrings { get { return new string[0]; } }
            public bool HasError { get { return false; } }
            /// <summary>
            /// The list is copied, so changes the caller makes to its own list after the call do
            /// not alter the recorded batch.
            /// </summary>
            public void OnReceiveFiles(List<DcmFile> files) { batches.Add(new List<DcmFile>(files)); }
            public void Cancel() { }
        }
    }
}
