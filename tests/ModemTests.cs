/*
 * Runs TallySync.exe as its own mono process on the DIRECT_AT transport. The process talks through
 * a socat pseudo-terminal to Modem.exe, which relays to a WebServiceStandIn on a free port. One
 * upload pair and one download pair run in a single pass. The test then checks that both files
 * arrived, that the log shows the GPRS attach and the detach at exit, and that the first traffic
 * counter is positive. Dispose kills socat and the web service and deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TallySync.Tests
{
    /// <summary>
    /// The DIRECT_AT transport: TallySync.exe started as a user starts it, on the modem stand-in
    /// (joined to a pseudo-terminal by socat) and the web service stand-in.
    /// </summary>
    public class ModemTests : IDisposable
    {
        private readonly WebServiceStandIn server = new WebServiceStandIn();
        private readonly String folder = Folders.New();
        private Process modem;

        public void Dispose()
        {
            // modem stays null if the test stopped before socat started.
            if (modem != null)
                modem.Kill();
            server.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UploadAndDownloadRunOverTheModem()
        {
            String outbox = Path.Combine(folder, "outbox");
            String inbox = Path.Combine(folder, "inbox");
            Directory.CreateDirectory(outbox);
            Directory.CreateDirectory(inbox);
            // The download pair's Source "outgoing" is a folder inside the server's store.
            Directory.CreateDirectory(Path.Combine(server.Store, "outgoing"));
            File.WriteAllText(Path.Combine(outbox, "up.txt"), "uploaded over GPRS");
            File.WriteAllText(Path.Combine(server.Store, "outgoing", "down.txt"), "downloaded over GPRS");
            // The host carries no port; Modem.exe is given server.Port as its argument and
            // connects there itself.
            String config = Folders.WriteConfig(folder, "DIRECT_AT",
                Folders.NewPair("up", "localhost", "upload", outbox, "incoming"),
                Folders.NewPair("down", "localhost", "download", "outgoing", inbox));

            String tty = Path.Combine(folder, "ttyModem");
            modem = Process.Start(new ProcessStartInfo("socat", String.Format("pty,raw,echo=0,link={0} EXEC:\"mono {1} {2}\"",
                tty, Path.Combine(Folders.Bin, "Modem.exe"), server.Port)) { UseShellExecute = false });
            // WaitUntil gives up after about ten seconds without failing, so a missing link shows
            // up only when TallySync runs.
            Folders.WaitUntil(() => File.Exists(tty));

            ProcessStartInfo start = Folders.Mono("TallySync.exe", config);
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Folders.Bin, "modemlines.so");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process tallySync = Process.Start(start))
            {
                // Waits up to three minutes, and kills a hung process before the assertion fails
                // so it does not linger.
                bool exited = tallySync.WaitForExit(180000);
                if (!exited)
                    tallySync.Kill();
                Assert.True(exited);
                Assert.Equal(0, tallySync.ExitCode);
            }

            Assert.Equal("uploaded over GPRS", File.ReadAllText(Path.Combine(server.Store, "incoming", "up.txt")));
            Assert.Equal("downloaded over GPRS", File.ReadAllText(Path.Combine(inbox, "down.txt")));
            // WriteConfig sets LogPath to "logs", so the log lies under folder/logs.
            String log = File.ReadAllText(Path.Combine(folder, "logs", "TALLYSYNC_Log.txt"));
            Assert.Contains("Telit.cs: AT#GPRS=1", log);
            Assert.Contains("Telit.cs: UnAttach() AT#GPRS=0", log);
            // The first line of the traffic file holds the counter checked here.
            Assert.True(Convert.ToInt64(File.ReadAllLines(Path.Combine(folder, "logs", "TALLYSYNC_Traffic.txt"))[0]) > 0);
        }
    }
}
