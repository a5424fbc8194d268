/*
 * Sycorax's DICOM network jobs against dcmtk peers on 127.0.0.1: study and series queries
 * (FindStudyClient, FindSeriesClient) and series retrieval (CSeriesMoveClient with FileSaver,
 * files arriving through ScpServer) against dcmqrscp, and ScpServer receiving from storescu.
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
using Xunit;

namespace Sycorax.Tests.Network
{
    public class PacsTests : IClassFixture<DcmtkArchive>
    {
        private readonly DcmtkArchive archive;

        public PacsTests(DcmtkArchive archive)
        {
            this.archive = archive;
        }

        private NetworkSettingManager.ServerInfo Pacs(int port)
        {
            return new NetworkSettingManager.ServerInfo("archive", DcmtkArchive.AETitle, "127.0.0.1", port, false);
        }

        /// <summary>Starts a job and waits (at most 60 s) until it has stopped with a result.</summary>
        private static void RunToEnd(IRunable job)
        {
            job.Run();
            DateTime limit = DateTime.Now.AddSeconds(60);
            while (job.IsRunning || job.Result == RunResult.None)
            {
                Assert.True(DateTime.Now < limit, "job did not finish");
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits (at most 15 s) until the condition holds.</summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime limit = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < limit, "condition not met in time");
                Thread.Sleep(50);
            }
        }

        private static SeriesCriteria Series(int study, int series)
        {
            SeriesCriteria criteria = new SeriesCriteria();
            criteria.StudyInstanceUID = DcmtkArchive.StudyUID(study);
            criteria.SeriesInstanceUID = DcmtkArchive.SeriesUID(study, series);
            return criteria;
        }

        private static string Value(Themisto.Data.DcmDataset ds, ushort group, ushort element)
        {
            return ds[group, element].GetString().TrimEnd('\0', ' ');
        }

        [Fact]
        public void FindStudyClient_ReturnsTheStudiesMatchingTheCriteria()
        {
            FindStudyClient client = new FindStudyClient();
            client.CallingAE = "SYCORAX";
            client.CalledAE = DcmtkArchive.AETitle;
            client.Host = "127.0.0.1";
            client.Port = archive.Port;
            client.Criteria = new StudyCriteria() { PatientID = "PID001" };

            RunToEnd(client);

            Assert.True(client.Result == RunResult.Success, client.Result + ": " + client.ErrorString);
            var study = Assert.Single(client.Studies);
            Assert.Equal(DcmtkArchive.StudyUID(1), Value(study, 0x0020, 0x000D));
            Assert.Equal("Doe^John", Value(study, 0x0010, 0x0010));
        }

        [Fact]
        public void FindStudyClient_FailsWithAnErrorWhenTheArchiveIsUnreachable()
        {
            FindStudyClient client = new FindStudyClient();
            client.CallingAE = "SYCORAX";
            client.CalledAE = DcmtkArchive.AETitle;
            client.Host = "127.0.0.1";
            client.Port = DcmtkArchive.FreePort();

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
            client.CalledAE = DcmtkArchive.AETitle;
            client.Host = "127.0.0.1";
            client.Port = archive.Port;
            client.Criterias.Add(new SeriesCriteria() { StudyInstanceUID = DcmtkArchive.StudyUID(1) });
            client.Criterias.Add(new SeriesCriteria() { StudyInstanceUID = DcmtkArchive.StudyUID(2) });

            RunToEnd(client);

            Assert.True(client.Result == RunResult.Success, client.Result + ": " + client.ErrorString);
            Assert.Equal(
                new[] { DcmtkArchive.SeriesUID(1, 1), DcmtkArchive.SeriesUID(1, 2), DcmtkArchive.SeriesUID(2, 1) },
                client.Series.Select(ds => Value(ds, 0x0020, 0x000E)).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void CSeriesMoveClient_SavesTheMovedSeriesThroughTheStorageServer()
        {
            string root = Path.Combine(archive.Folder, "moved-" + Guid.NewGuid().ToString("N"));
            List<DcmFile> toDefault = new List<DcmFile>();
            ScpServer scp = new ScpServer((ae, id, file) => toDefault.Add(file), null);
            scp.Start(archive.MovePort);
            try
            {
                FileSaver saver = new FileSaver(root);
                CSeriesMoveClient client = new CSeriesMoveClient(saver, scp,
                    new ICriteria[] { Series(1, 2), Series(2, 1) }, Pacs(archive.Port), DcmtkArchive.MoveDestination);
                List<CSeriesMoveClient.SeriesDownloadResult> progress = new List<CSeriesMoveClient.SeriesDownloadResult>();
                client.MoveResponseChangeHandle += r => progress.Add(r);

                RunToEnd(client);

                Assert.True(client.Result == RunResult.Success, client.Result + ": " + client.ErrorString);
                Assert.False(saver.HasError, string.Join("\n", saver.ErrorStrings));
                foreach (var s in new[] { Tuple.Create(1, 2), Tuple.Create(2, 1) })
                {
                    string path = string.Format("{0}\\{1}\\{2}.dcm", root, DcmtkArchive.SeriesUID(s.Item1, s.Item2), DcmtkArchive.SopUID(s.Item1, s.Item2));
                    Assert.True(File.Exists(path), path);
                    Assert.Equal(DcmtkArchive.SopUID(s.Item1, s.Item2), new DcmFile(path).GetStringValue(0x0008, 0x0018, null).TrimEnd('\0', ' '));
                }
                Assert.False(File.Exists(string.Format("{0}\\{1}\\{2}.dcm", root, DcmtkArchive.SeriesUID(1, 1), DcmtkArchive.SopUID(1, 1))));
                // the move's own handler takes the files; the server's default handler gets none
                Assert.Empty(toDefault);
                Assert.Contains(progress, r => r.TotalSeriesCount == 2 && r.CompleateSeriesCount == 2);
            }
            finally
            {
                scp.Stop();
            }
        }

        [Fact]
        public void CSeriesMoveClient_FailsAndPassesNothingOnWhenTheArchiveRefusesTheMove()
        {
            List<List<DcmFile>> batches = new List<List<DcmFile>>();
            RecordingReceiver receiver = new RecordingReceiver(batches);
            ScpServer scp = new ScpServer(null, null);
            scp.Start(DcmtkArchive.FreePort());
            try
            {
                // the archive does not know this destination, so it refuses the move
                CSeriesMoveClient client = new CSeriesMoveClient(receiver, scp,
                    new ICriteria[] { Series(1, 1) }, Pacs(archive.Port), "NOWHERE");
                client.MoveResponseChangeHandle += r => { };

                RunToEnd(client);

                Assert.Equal(RunResult.Fail, client.Result);
                Assert.Empty(batches);
            }
            finally
            {
                scp.Stop();
            }
        }

        [Fact]
        public void ScpServer_GivesReceivedFilesToItsHandlersElseToTheDefault()
        {
            int port = DcmtkArchive.FreePort();
            string file = DcmtkArchive.MakeImage(archive.Folder, "PID003", "Poe^Jim", 3, 1);
            List<DcmFile> toDefault = new List<DcmFile>();
            List<DcmFile> toHandler = new List<DcmFile>();
            ScpServer.SCPEventHander.DcmFileReceiveHandle handler = (ae, id, f) => toHandler.Add(f);
            ScpServer scp = new ScpServer((ae, id, f) => toDefault.Add(f), null);
            scp.Start(port);
            try
            {
                DcmtkArchive.Exec("storescu", "-aet STORESCU -aec SYCORAX 127.0.0.1 " + port + " \"" + file + "\"");
                WaitFor(() => toDefault.Count == 1);
                var received = Assert.Single(toDefault);
                Assert.Equal(DcmtkArchive.SopUID(3, 1), received.GetStringValue(0x0008, 0x0018, null).TrimEnd('\0', ' '));

                scp.AddHandler(handler);
                DcmtkArchive.Exec("storescu", "-aet STORESCU -aec SYCORAX 127.0.0.1 " + port + " \"" + file + "\"");
                WaitFor(() => toHandler.Count == 1);
                Assert.Single(toDefault);

                scp.RemoveHandler(handler);
                DcmtkArchive.Exec("storescu", "-aet STORESCU -aec SYCORAX 127.0.0.1 " + port + " \"" + file + "\"");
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
            public void OnReceiveFiles(List<DcmFile> files) { batches.Add(new List<DcmFile>(files)); }
            public void Cancel() { }
        }
    }
}
