/*
 * Runs Program.Main in-process with a LAN config against one WebServiceStandIn shared by all tests
 * in the class. Each test has its own temporary folder and a random remote folder name, so tests
 * do not see each other's files on the server. Sync writes a fresh config.xml with Run set to
 * "once", so Main returns after one pass, and then reads the log back. Write sets modification
 * times a few minutes around now. The tests cover upload, append, download, a rejected password,
 * pairs that are skipped or fail, -encrypt and -cleartraffic.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace TallySync.Tests
{
    /// <summary>
    /// The jobs over the LAN transport, run through Program.Main against the web service stand-in.
    /// </summary>
    public class ProgramTests : IClassFixture<WebServiceStandIn>, IDisposable
    {
        private readonly WebServiceStandIn server;
        private readonly String folder = Folders.New();
        private readonly String local;
        /// <summary>
        /// 32 hex digits, new for each test instance, used as the folder name inside the server
        /// store.
        /// </summary>
        private readonly String remote = Guid.NewGuid().ToString("N");

        public ProgramTests(WebServiceStandIn server)
        {
            this.server = server;
            local = Path.Combine(folder, "local");
            Directory.CreateDirectory(local);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private Pair NewPair(String method)
        {
            bool download = method == "download";
            // For a download the remote folder is Source and the local folder is Destination;
            // otherwise the two swap. The method string passes through as given.
            return Folders.NewPair("pair1", "localhost:" + server.Port, method, download ? remote : local, download ? local : remote);
        }

        private String Sync(params Pair[] pairs)
        {
            String config = Folders.WriteConfig(folder, "LAN", pairs);
            // Runs in this process, so the static log handlers and logFile are shared by every
            // Sync call.
            Program.Main(new String[] { config });
            // The log is appended to, so the text also holds lines from earlier passes in the same
            // folder.
            return File.ReadAllText(Path.Combine(folder, "logs", "TALLYSYNC_Log.txt"));
        }

        private String ServerFile(String name)
        {
            return Path.Combine(server.Store, remote, name);
        }

        private void Write(String file, String text, int minutesFromNow)
        {
            File.WriteAllText(file, text);
            // minutesFromNow shifts the modification time; -2 dates the file two minutes ago.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(minutesFromNow));
        }

        [Fact]
        public void UploadSendsNewAndRewrittenFiles()
        {
            Write(Path.Combine(local, "a.txt"), "alpha", -2);
            Write(Path.Combine(local, "b.txt"), "beta", -1);
            // A capitalised "Upload" checks that Program lowercases the method.
            Pair pair = NewPair("Upload");
            Sync(pair);
            Assert.Equal("alpha", File.ReadAllText(ServerFile("a.txt")));
            Assert.Equal("beta", File.ReadAllText(ServerFile("b.txt")));

            File.Delete(ServerFile("a.txt"));
            File.Delete(ServerFile("b.txt"));
            // Sync writes the pair as the test holds it, not with the LastSync that Main saved, so
            // the pair runs again; the empty store shows unchanged files are not resent.
            Sync(pair);
            Assert.Empty(Directory.GetFiles(Path.Combine(server.Store, remote)));

            // A file that its writer holds open is read all the same.
            Write(Path.Combine(local, "a.txt"), "alpha again", 0);
            // The file stays open for writing with FileShare.Read while the pass runs.
            using (new FileStream(Path.Combine(local, "a.txt"), FileMode.Append, FileAccess.Write, FileShare.Read))
                Sync(pair);
            Assert.Equal("alpha again", File.ReadAllText(ServerFile("a.txt")));
            // b.txt is unchanged since the last pass, so it is not sent again.
            Assert.False(File.Exists(ServerFile("b.txt")));
        }

        [Fact]
        public void AppendSendsOnlyNewBytesAndAShrunkFileWhole()
        {
            String file = Path.Combine(local, "tally.log");
            Write(file, "0123456789", -2);
            Pair pair = NewPair("append");
            Sync(pair);
            Assert.Equal("0123456789", File.ReadAllText(ServerFile("tally.log")));

            // The server's copy is marked, so a whole resend would show.
            File.WriteAllText(ServerFile("tally.log"), "XXXXXXXXXX");
            // The writer keeps the file open during the pass, as in the upload test.
            using (StreamWriter writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read)))
            {
                writer.Write("abcde");
                writer.Flush();
                Sync(pair);
            }
            // Only the five new bytes are added after the marked copy.
            Assert.Equal("XXXXXXXXXXabcde", File.ReadAllText(ServerFile("tally.log")));

            // The file shrinks from 15 bytes to 3, so the whole file replaces the server's copy.
            Write(file, "xyz", 0);
            Sync(pair);
            Assert.Equal("xyz", File.ReadAllText(ServerFile("tally.log")));
        }

        [Fact]
        public void DownloadFetchesNewServerFilesOnce()
        {
            Directory.CreateDirectory(Path.Combine(server.Store, remote));
            Write(ServerFile("s1.txt"), "first", -2);
            Write(ServerFile("s2.txt"), "second", -1);
            Pair pair = NewPair("download");
            Sync(pair);
            Assert.Equal("first", File.ReadAllText(Path.Combine(local, "s1.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(local, "s2.txt")));

            File.Delete(Path.Combine(local, "s1.txt"));
            File.Delete(Path.Combine(local, "s2.txt"));
            // The local copies are gone, yet nothing is fetched again, so what counts as already
            // downloaded does not depend on the local folder.
            Sync(pair);
            Assert.Empty(Directory.GetFiles(local));
        }

        [Fact]
        public void AWrongPasswordIsLoggedWithItsStatus()
        {
            Write(Path.Combine(local, "a.txt"), "alpha", -1);
            Pair pair = NewPair("upload");
            // The wrong password is encrypted as the config expects; the server's 401 comes back
            // as the pair's result code.
            pair.Password = Encrypt.EncryptPassword("wrong");
            Assert.Contains("ERROR pair1: upload failed with code 401", Sync(pair));
            Assert.False(File.Exists(ServerFile("a.txt")));
        }

        [Fact]
        public void PairsThatCannotRunAreSkipped()
        {
            Write(Path.Combine(local, "a.txt"), "alpha", -1);
            Pair notDue = NewPair("upload");
            // A LastSync one minute ago with a 60-minute interval leaves 59 minutes before the
            // pair is due.
            notDue.Interval = 60;
            notDue.LastSync = DateTime.Now.AddMinutes(-1);
            // "mirror" reaches the default case of SyncPairs.
            Pair unknown = NewPair("mirror");
            unknown.Id = "pair2";
            // A missing local folder: the exception text is logged at DEBUG level.
            Pair noUploadFolder = Folders.NewPair("pair3", "localhost:" + server.Port, "upload", Path.Combine(folder, "missing"), remote);
            Pair noAppendFolder = Folders.NewPair("pair4", "localhost:" + server.Port, "append", Path.Combine(folder, "missing"), remote);
            String log = Sync(notDue, unknown, noUploadFolder, noAppendFolder);

            Assert.Contains("ERROR Program: Pair pair2: unknown method mirror", log);
            Assert.Contains("DEBUG Uploader: Could not find a part of the path", log);
            Assert.Contains("DEBUG Appender: Could not find a part of the path", log);
            Assert.False(File.Exists(ServerFile("a.txt")));
            using (StreamReader sr = new StreamReader(Path.Combine(folder, "config.xml")))
            {
                Config config = (Config)new XmlSerializer(typeof(Config)).Deserialize(sr);
                // Pairs[0] is notDue; its saved LastSync is unchanged, which shows a skipped pair
                // is not stamped.
                Assert.Equal(notDue.LastSync, config.Pairs[0].LastSync);
            }
        }

        [Fact]
        public void EncryptPrintsAPasswordThatDecrypts()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is captured, and the finally block restores it even if Main throws.
            Console.SetOut(output);
            try
            {
                Program.Main(new String[] { "-encrypt", "pass word" });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Trim drops the newline written by WriteLine.
            Assert.Equal("pass word", Encrypt.DecryptPassword(output.ToString().Trim()));
        }

        [Fact]
        public void ClearTrafficSetsBothCountersToZero()
        {
            // A config with no pairs is enough, because -cleartraffic returns before any pair
            // runs.
            String config = Folders.WriteConfig(folder, "LAN");
            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            String traffic = Path.Combine(folder, "logs", "TALLYSYNC_Traffic.txt");
            File.WriteAllLines(traffic, new String[] { "12", "34" });
            Program.Main(new String[] { "-cleartraffic", config });
            Assert.Equal(new String[] { "0", "0" }, File.ReadAllLines(traffic));
        }
    }
}
