/*
 * Sets up a temporary archive and two dcmtk network peers for tests, then tears them down. The
 * constructor builds three instance files with dump2dcm and indexes them into the db folder with
 * dcmqridx. It then picks three loopback ports, writes the dcmqrscp configuration, starts dcmqrscp
 * and storescp, and returns only once both ports accept connections. Dispose kills the peers still
 * running and deletes the whole directory, so everything the tests touch lives under Dir.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Themisto.Tests
{
    /// <summary>
    /// dcmtk peers for the network tests: dcmqrscp (find/move/get, AE QRSCP) and storescp (AE STORESCP),
    /// each on a free port, reached on 127.0.0.1, started here and stopped by process id in Dispose.
    /// The archive holds a CT series of two instances and an MR study, made with dump2dcm.
    /// </summary>
    public sealed class DcmtkPeers : IDisposable
    {
        public const string QrAE = "QRSCP";
        public const string StoreAE = "STORESCP";
        public const string OwnAE = "THEMISTO";
        public const string StudyUID = "1.2.826.0.1.3680043.2.1143.1";
        public const string SeriesUID = "1.2.826.0.1.3680043.2.1143.1.1";
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Each instance gets a fresh GUID here, so two fixtures never share files; Dispose deletes
        /// the folder recursively.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "themisto-network-" + Guid.NewGuid().ToString("N"));
        public readonly int QrPort;
        public readonly int StorePort;
        /// <summary>port of our own DcmServer as C-MOVE destination (OwnAE in dcmqrscp's host table)</summary>
        public readonly int OwnPort;
        public readonly string StoreDir;
        /// <summary>ct1, ct2 (one series), mr1 (another study)</summary>
        public readonly string[] Files;

        /// <summary>
        /// Processes started by the constructor; Dispose kills each one still running.
        /// </summary>
        private readonly List<Process> peers = new List<Process>();

        public DcmtkPeers()
        {
            Directory.CreateDirectory(Dir);
            StoreDir = Path.Combine(Dir, "storescp");
            Directory.CreateDirectory(StoreDir);
            Directory.CreateDirectory(Path.Combine(Dir, "db"));
            // ct1 and ct2 share StudyUID and SeriesUID and differ only in SOP instance UID and
            // instance number; mr1 has its own study, series and patient ID.
            Files = new[]
            {
                Make("ct1", "CTImageStorage", SeriesUID + ".1", StudyUID, SeriesUID, "CT", "PID1", 1),
                Make("ct2", "CTImageStorage", SeriesUID + ".2", StudyUID, SeriesUID, "CT", "PID1", 2),
                Make("mr1", "MRImageStorage", "1.2.826.0.1.3680043.2.1143.2.1.1", "1.2.826.0.1.3680043.2.1143.2", "1.2.826.0.1.3680043.2.1143.2.1", "MR", "PID2", 1),
            };
            // dcmqridx records the files in the db folder's index before dcmqrscp starts, so the
            // archive can answer from the first association.
            Dcmtk.Run("dcmqridx", Quote(Path.Combine(Dir, "db")) + " " + string.Join(" ", Array.ConvertAll(Files, Quote)));

            QrPort = FreePort();
            StorePort = FreePort();
            OwnPort = FreePort();
            string cfg = Path.Combine(Dir, "dcmqrscp.cfg");
            File.WriteAllText(cfg, string.Join("\n",
                "NetworkTCPPort = " + QrPort,
                "MaxPDUSize = 16384",
                "MaxAssociations = 16",
                "HostTable BEGIN",
                "themisto = (" + OwnAE + ", 127.0.0.1, " + OwnPort + ")",
                "HostTable END",
                "VendorTable BEGIN",
                "VendorTable END",
                "AETable BEGIN",
                QrAE + " " + Path.Combine(Dir, "db") + " RW (10, 1024mb) ANY",
                "AETable END", ""));

            peers.Add(Dcmtk.Start("dcmqrscp", "-c " + Quote(cfg) + " " + QrPort));
            peers.Add(Dcmtk.Start("storescp", "-aet " + StoreAE + " -od " + Quote(StoreDir) + " " + StorePort));
            // Both peers start asynchronously; without these waits a test could connect before
            // they listen. Each wait throws after Timeout (30 s).
            WaitListening(QrPort);
            WaitListening(StorePort);
        }

        public void Dispose()
        {
            foreach (var p in peers)
            {
                if (!p.HasExited)
                {
                    p.Kill();
                }
                // Gives the process up to 5 s to end before its directory is deleted below.
                p.WaitForExit(5000);
                p.Dispose();
            }
            Directory.Delete(Dir, true);
        }

        /// <summary>A port nobody listens on at the moment.</summary>
        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port; the port is read from
            // the bound endpoint and the listener is released at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitListening(int port)
        {
            // Polls every 100 ms with a new connection, which is closed again at once; the first
            // success proves the peer listens. Once the deadline has passed, the SocketException
            // is rethrown.
            var end = DateTime.Now + Timeout;
            while (true)
            {
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        tcp.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (DateTime.Now > end)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        private static string Quote(string s)
        {
            // Wraps a path in double quotes so that tool arguments survive spaces.
            return "\"" + s + "\"";
        }

        private string Make(string name, string sopClass, string sopInstance, string study, string series, string modality, string patientID, int number)
        {
            // dump2dcm reads this text: (0008,0016) takes a dictionary name after '=', the other
            // tags take bracketed values. The pixel data is a 2x2 image of four 16-bit words.
            string dump = Path.Combine(Dir, name + ".dump");
            File.WriteAllText(dump, string.Join("\n",
                "(0008,0016) UI =" + sopClass,
                "(0008,0018) UI [" + sopInstance + "]",
                "(0008,0020) DA [20200101]",
                "(0008,0030) TM [120000]",
                "(0008,0060) CS [" + modality + "]",
                "(0010,0010) PN [Test^Patient]",
                "(0010,0020) LO [" + patientID + "]",
                "(0020,000d) UI [" + study + "]",
                "(0020,000e) UI [" + series + "]",
                "(0020,0010) SH [S1]",
                "(0020,0011) IS [1]",
                "(0020,0013) IS [" + number + "]",
                "(0028,0002) US 1",
                "(0028,0004) CS [MONOCHROME2]",
                "(0028,0010) US 2",
                "(0028,0011) US 2",
                "(0028,0100) US 16",
                "(0028,0101) US 16",
                "(0028,0102) US 15",
                "(0028,0103) US 0",
                "(7fe0,0010) OW 0001\\0002\\0003\\0004", ""));
            string path = Path.Combine(Dir, name + ".dcm");
            // --write-xfer-little makes dump2dcm write a little-endian file; Run fails the test on
            // a nonzero exit.
            Dcmtk.Run("dump2dcm", "--write-xfer-little " + Quote(dump) + " " + Quote(path));
            return path;
        }
    }
}
