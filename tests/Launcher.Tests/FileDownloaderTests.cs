/*
 * Each test gets a new temporary folder holding game/data.bin, made of 3,000,000 seeded random
 * bytes. It also gets a DownloadServer process that serves the folder on a free loopback port, and
 * signed-in LauncherForm statics. Tests download to out.bin and check its bytes, the progress
 * sequence and the speed lines. Dispose stops the server and deletes the folder. xUnit builds a
 * new instance for each test, so the shared statics are reset every time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using StellarCodexLauncher;
using Xunit;

namespace Launcher.Tests
{
    public class FileDownloaderTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly byte[] served = new byte[3000000];
        private readonly Process server;
        private readonly int port;
        private readonly List<string> lines = new List<string>();

        public FileDownloaderTests()
        {
            // Seed 1 makes the served bytes the same on every run.
            new Random(1).NextBytes(served);
            Directory.CreateDirectory(Path.Combine(folder, "game"));
            File.WriteAllBytes(Path.Combine(folder, "game", "data.bin"), served);
            // Port 0 lets the operating system pick a free port, and the listener is stopped so
            // the server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "DownloadServer.dll"),
                "--urls", "http://127.0.0.1:" + port, "--files", folder, "--user", "me@example.org", "--password", "secret" });
            // Polls until the server accepts a connection, sleeping 100 ms after each of up to 100
            // failures (about 10 seconds). The filter stops matching at i = 100, so the next
            // SocketException fails the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            LauncherForm.email = "me@example.org";
            LauncherForm.password = "secret";
            LauncherForm.IsOnline = true;
            LauncherForm.user = LauncherForm.email;
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(folder, true);
        }

        private string Destination => Path.Combine(folder, "out.bin");

        /// <summary>
        /// ToList drains the whole sequence, so the download has finished before any assertion
        /// runs.
        /// </summary>
        private List<float> Download()
        {
            return FileDownloader.DownloadFile("http://127.0.0.1:" + port + "/download", "data.bin", EDownloadType.Game,
                Destination, new SpeedMessager(lines.Add)).ToList();
        }

        [Fact]
        public void FreshDownloadWritesTheFileAndRisesToOne()
        {
            List<float> progress = Download();
            Assert.Equal(served, File.ReadAllBytes(Destination));
            // Comparing the list with its sorted copy requires progress never to go down.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(1f, progress.Last());
            Assert.NotEmpty(lines);
        }

        [Fact]
        public void CutDownloadResumes()
        {
            File.WriteAllBytes(Destination, served.Take(1000000).ToArray());
            List<float> progress = Download();
            Assert.Equal(served, File.ReadAllBytes(Destination));
            // Two thirds are left to fetch, so a first value above one third shows the download
            // resumed rather than restarting.
            Assert.True(progress[0] > 1f / 3);

            // 2,147,483,648 bytes, one past the 32-bit range, so the resume offset can't fit in an
            // int.
            long gap = int.MaxValue + 1L;
            WriteAfterGap(Path.Combine(folder, "game", "data.bin"), gap, served);
            WriteAfterGap(Destination, gap, served.Take(1000000).ToArray());
            Download();
            using (FileStream file = File.OpenRead(Destination))
            {
                Assert.Equal(gap + served.Length, file.Length);
                byte[] tail = new byte[served.Length];
                file.Seek(gap, SeekOrigin.Begin);
                file.ReadExactly(tail);
                Assert.Equal(served, tail);
            }
        }

        private static void WriteAfterGap(string path, long gap, byte[] data)
        {
            // FileMode.Create truncates the file, and seeking past its end leaves a gap that reads
            // as zeros. Both files therefore share an identical zero prefix.
            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                file.Seek(gap, SeekOrigin.Begin);
                file.Write(data, 0, data.Length);
            }
        }

        [Fact]
        public void WholeFileAnswersOneAtOnceAndLongerFileFails()
        {
            File.WriteAllBytes(Destination, served);
            // A destination that is already complete yields a single 1 and stays unchanged.
            Assert.Equal(new[] { 1f }, Download());
            Assert.Equal(served, File.ReadAllBytes(Destination));

            // Four extra bytes make the destination longer than the source, which must throw a
            // WebException and leave the file untouched.
            File.AppendAllText(Destination, "more");
            Assert.Throws<WebException>(() => Download());
            Assert.Equal(served.Length + 4, new FileInfo(Destination).Length);
        }

        [Fact]
        public void SignedOutDownloadsNothing()
        {
            // Clearing only the user counts as signed out.
            LauncherForm.user = null;
            Assert.Empty(Download());
            // FileInfo.Length throws for a missing file, so this also checks that an empty
            // destination was created.
            Assert.Equal(0, new FileInfo(Destination).Length);
        }
    }
}
