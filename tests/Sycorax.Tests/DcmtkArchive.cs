/*
 * Test peer: a dcmtk query/retrieve archive (dcmqrscp) on 127.0.0.1 holding three small images made
 * with dump2dcm: study 1 of patient PID001 with series 1.1 and 1.2, study 2 of patient PID002 with
 * series 2.1. Its host table knows the move destination "SYCORAX" at 127.0.0.1:MovePort, where the
 * move test runs Sycorax's storage server. Ports are free ones; the process is stopped by its id.
 * dcmqrscp runs in its default mode (one child per association): in single-process mode it crashes
 * when a move sub-operation fails. Tools run through "sh -c exec" so that their output goes to a
 * file (the process id stays the tool's own).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Sycorax.Tests.Network
{
    public sealed class DcmtkArchive : IDisposable
    {
        public const string AETitle = "QRSCP";
        public const string MoveDestination = "SYCORAX";
        public const string UidRoot = "1.2.826.0.1.3680043.9.7777";

        public string Folder { get; private set; }
        public int Port { get; private set; }
        public int MovePort { get; private set; }

        private Process process;

        public DcmtkArchive()
        {
            Folder = Path.Combine(Path.GetTempPath(), "sycorax-qr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "db"));
            Port = FreePort();
            MovePort = FreePort();

            string[] files =
            {
                MakeImage(Folder, "PID001", "Doe^John", 1, 1),
                MakeImage(Folder, "PID001", "Doe^John", 1, 2),
                MakeImage(Folder, "PID002", "Roe^Jane", 2, 1),
            };

            File.WriteAllText(Path.Combine(Folder, "qr.cfg"),
                "NetworkTCPPort = " + Port + "\nMaxPDUSize = 16384\nMaxAssociations = 16\n" +
                "HostTable BEGIN\nsycorax = (" + MoveDestination + ", 127.0.0.1, " + MovePort + ")\nHostTable END\n" +
                "VendorTable BEGIN\nVendorTable END\n" +
                "AETable BEGIN\n" + AETitle + " " + Path.Combine(Folder, "db") + " RW (100, 64mb) ANY\nAETable END\n");
            Exec("dcmqridx", Quote(Path.Combine(Folder, "db")) + " " + string.Join(" ", Array.ConvertAll(files, Quote)));

            process = Start("sh", "-c \"exec dcmqrscp -dhl -c '" + Path.Combine(Folder, "qr.cfg") + "' " + Port + " > '" + Path.Combine(Folder, "qr.log") + "' 2>&1\"");
            WaitForPort(Port);
        }

        public static string StudyUID(int study) { return UidRoot + "." + study; }
        public static string SeriesUID(int study, int series) { return StudyUID(study) + "." + series; }
        public static string SopUID(int study, int series) { return SeriesUID(study, series) + ".1"; }

        /// <summary>Writes a 2x2 secondary capture image with dump2dcm and returns its path.</summary>
        public static string MakeImage(string folder, string patientID, string patientName, int study, int series)
        {
            string dump = Path.Combine(folder, string.Format("{0}-{1}.dump", study, series));
            string dcm = Path.Combine(folder, string.Format("{0}-{1}.dcm", study, series));
            File.WriteAllText(dump, string.Join("\n",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]",
                "(0008,0018) UI [" + SopUID(study, series) + "]",
                "(0008,0020) DA [2024010" + study + "]",
                "(0008,0030) TM [101010]",
                "(0008,0050) SH [ACC" + study + "]",
                "(0008,0060) CS [OT]",
                "(0008,1030) LO [Study " + study + "]",
                "(0008,103e) LO [Series " + study + "." + series + "]",
                "(0010,0010) PN [" + patientName + "]",
                "(0010,0020) LO [" + patientID + "]",
                "(0010,0030) DA [19700101]",
                "(0020,000d) UI [" + StudyUID(study) + "]",
                "(0020,000e) UI [" + SeriesUID(study, series) + "]",
                "(0020,0010) SH [S" + study + "]",
                "(0020,0011) IS [" + series + "]",
                "(0020,0013) IS [1]",
                "(0028,0002) US 1",
                "(0028,0004) CS [MONOCHROME2]",
                "(0028,0010) US 2",
                "(0028,0011) US 2",
                "(0028,0100) US 8",
                "(0028,0101) US 8",
                "(0028,0102) US 7",
                "(0028,0103) US 0",
                "(7fe0,0010) OB 00\\40\\80\\ff") + "\n");
            Exec("dump2dcm", Quote(dump) + " " + Quote(dcm));
            return dcm;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            DateTime limit = DateTime.Now.AddSeconds(15);
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (DateTime.Now > limit) throw new TimeoutException("no listener on port " + port);
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Runs a dcmtk tool to its end (at most 30 s) and fails on a non-zero exit code.</summary>
        public static void Exec(string tool, string arguments)
        {
            string log = Path.GetTempFileName();
            try
            {
                using (Process p = Start("sh", "-c \"exec " + tool + " " + arguments.Replace("\"", "'") + " > '" + log + "' 2>&1\""))
                {
                    if (!p.WaitForExit(30000))
                    {
                        p.Kill();
                        throw new TimeoutException(tool + " did not finish");
                    }
                    if (p.ExitCode != 0)
                    {
                        throw new InvalidOperationException(tool + " failed (" + p.ExitCode + "): " + File.ReadAllText(log));
                    }
                }
            }
            finally
            {
                File.Delete(log);
            }
        }

        private static Process Start(string tool, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, arguments);
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        private static string Quote(string s) { return "\"" + s + "\""; }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            finally
            {
                process.Dispose();
                try { Directory.Delete(Folder, true); } catch (IOException) { }
            }
        }
    }
}
