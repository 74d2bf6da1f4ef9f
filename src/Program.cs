/*
 * Reads a serialized Config, builds a SyncStruct for each pair that is due, and hands it to
 * Uploader, Appender or Downloader. After each pair it writes the config back, so LastSync
 * survives between runs. The static constructor routes EventLog's messages to a log file and its
 * status text to the console before Main runs. Main first handles two one-shot switches: -encrypt
 * prints an encrypted password and -cleartraffic zeroes the Traffic counters. Otherwise it runs
 * SyncPairs once when Run is "once" and every minute otherwise, then detaches the Telit modem if
 * it is attached.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace TallySync
{
    /// <summary>
    /// TallySync.exe [config file] syncs each due pair of the config (default config.xml);
    /// TallySync.exe -encrypt password prints the text for &lt;password&gt;;
    /// TallySync.exe -cleartraffic [config file] sets the traffic counters to zero.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Keeps log lines from interleaving when handlers run at the same time.
        /// </summary>
        private static readonly Object logLock = new Object();
        /// <summary>
        /// Set by Main before the first pair runs.
        /// </summary>
        private static String logFile;

        static Program()
        {
            EventLog.LogMessage += WriteLog;
            EventLog.TallySyncStatus += WriteStatus;
        }
        //----------------------------------------
        public static void Main(string[] args)
        {
            // -encrypt needs a second argument; "-encrypt" alone falls through and is taken as the
            // config file path.
            if (args.Length > 1 && args[0] == "-encrypt")
            {
                Console.WriteLine(Encrypt.EncryptPassword(args[1]));
                return;
            }
            bool clearTraffic = args.Length > 0 && args[0] == "-cleartraffic";
            // After -cleartraffic, the config file argument moves from position 0 to position 1.
            int fileArg = clearTraffic ? 1 : 0;
            // The full path anchors the log folder and each pair's data folder beside the config
            // file, whatever the current directory; "config.xml" in /opt/ts gives logs under
            // /opt/ts.
            String configFile = Path.GetFullPath(args.Length > fileArg ? args[fileArg] : "config.xml");
            XmlSerializer serializer = new XmlSerializer(typeof(Config));
            Config config;
            using (StreamReader sr = new StreamReader(configFile))
            {
                config = (Config)serializer.Deserialize(sr);
            }
            // Traffic and the log put a file name straight after the log path.
            String logPath = Path.Combine(Path.GetDirectoryName(configFile), config.LogPath ?? "");
            if (!logPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                logPath += Path.DirectorySeparatorChar;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(logPath);
            if (clearTraffic)
            {
                // Returns before logFile is set and before any pair runs.
                Traffic.NewSession(logPath);
                Traffic.ClearCounters();
                return;
            }
            logFile = logPath + "TALLYSYNC_Log.txt";
            // Parsed case-insensitively, so "lan" gives LAN; an unknown name throws
            // ArgumentException before any pair runs.
            SyncStruct.SyncTransport transport = (SyncStruct.SyncTransport)Enum.Parse(typeof(SyncStruct.SyncTransport), config.Connection, true);
            while (true)
            {
                SyncPairs(config, transport, logPath, configFile, serializer);
                // Any value other than "once" keeps the loop going.
                if (config.Run == "once")
                    break;
                // Between passes Telit's idle timer takes the modem off the air.
                Thread.Sleep(60000);
            }
            if (Telit.IsAttached)
                Telit.UnAttach();
        }
        //----------------------------------------
        private static void SyncPairs(Config config, SyncStruct.SyncTransport transport, String logPath, String configFile, XmlSerializer serializer)
        {
            foreach (Pair pair in config.Pairs)
            {
                // A pair is due once LastSync plus Interval minutes has passed; with Interval 60
                // and LastSync at 10:00, it is skipped until 11:00.
                if (pair.LastSync.AddMinutes(pair.Interval) > DateTime.Now)
                    continue;
                String method = pair.Method.ToLower();
                // The direction decides which end is local: for a download Source is remote, for
                // upload and append it is local.
                bool download = method == "download";
                SyncStruct settings = new SyncStruct();
                settings.Id = pair.Id;
                settings.Host = pair.Host;
                settings.WebService = pair.Service;
                settings.Login = pair.Login;
                // The config stores passwords encrypted; only the decrypted text reaches the
                // transports.
                settings.Password = Encrypt.DecryptPassword(pair.Password);
                settings.LocalPath = download ? pair.Destination : pair.Source;
                settings.RemotePath = download ? pair.Source : pair.Destination;
                // Each pair gets its own data folder beside the config file, named by its Id.
                settings.LocalDataPath = Path.Combine(Path.GetDirectoryName(configFile), pair.Id) + Path.DirectorySeparatorChar;
                settings.Proxy = config.Proxy;
                settings.LogPath = logPath;
                settings.ModemComPort = config.ComPort;
                settings.ModemAPN = config.APN;
                settings.Idle = config.Idle;
                settings.UseSyncTransport = transport;

                int result;
                // Only Downloader can keep LastSync from moving forward.
                bool updateLastSync = true;
                switch (method)
                {
                    case "upload":
                        result = new Uploader(settings).Run();
                        break;
                    case "append":
                        result = new Appender(settings).Run();
                        break;
                    case "download":
                        Downloader downloader = new Downloader(settings);
                        result = downloader.Run();
                        updateLastSync = downloader.UpdateLastSync;
                        break;
                    default:
                        EventLog.Log(LogLevel.ERROR, "Program", String.Format("Pair {0}: unknown method {1}", pair.Id, pair.Method));
                        // An unknown method skips both the LastSync update and the config save.
                        continue;
                }
                // A non-zero result still moves LastSync forward, so a failed pair waits a full
                // interval before it runs again.
                if (result != 0)
                    EventLog.Log(LogLevel.ERROR, pair.Id, String.Format("{0} failed with code {1}", method, result));
                if (updateLastSync)
                    pair.LastSync = DateTime.Now;
                // The file is rewritten after each pair, so an exit mid-pass keeps the LastSync of
                // pairs already done.
                using (StreamWriter sw = new StreamWriter(configFile, false))
                {
                    serializer.Serialize(sw, config);
                }
            }
        }
        //----------------------------------------
        private static void WriteLog(LogLevel Code, String Owner, String EventMessage)
        {
            lock (logLock)
            {
                // One line per event: timestamp, level, owner and message.
                File.AppendAllText(logFile, String.Format("{0} {1} {2}: {3}{4}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Code, Owner, EventMessage, Environment.NewLine));
            }
        }
        //----------------------------------------
        private static void WriteStatus(AppEvent Code, String EventMessage, Boolean NewLine)
        {
            if (NewLine)
                Console.WriteLine(EventMessage);
            else
                Console.Write(EventMessage);
        }
    }
}
