/*
 * Helpers shared by the tests. WebServiceStandIn starts WebService.exe under mono with its port,
 * store folder, login and password, and waits until the process accepts TCP connections. Folders
 * makes temporary folders, finds a free loopback port, builds mono start info, polls a condition,
 * and writes config.xml files and pairs whose credentials match the web service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;

namespace TallySync.Tests
{
    /// <summary>
    /// The web service stand-in (stubs/WebService), started on a free port of this machine with its
    /// store in a new temporary folder.
    /// </summary>
    public class WebServiceStandIn : IDisposable
    {
        public const String Login = "tally";
        public const String Password = "secret";
        /// <summary>
        /// Field initializers run before the constructor body, so Store and Port exist when the
        /// process starts.
        /// </summary>
        public readonly String Store = Folders.New();
        public readonly int Port = Folders.FreePort();
        private readonly Process process;

        public WebServiceStandIn()
        {
            // Arguments go in the order port, store, login, password, separated by spaces.
            process = Process.Start(Folders.Mono("WebService.exe", String.Join(" ", Port, Store, Login, Password)));
            Folders.WaitUntil(() =>
            {
                try
                {
                    // A connection that succeeds shows the service is listening.
                    new TcpClient("localhost", Port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public void Dispose()
        {
            // The process is killed before its store is deleted.
            process.Kill();
            Directory.Delete(Store, true);
        }
    }

    static class Folders
    {
        public static readonly String Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static String New()
        {
            String folder = Path.Combine(Path.GetTempPath(), "tallysync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a port; stopping the listener frees it for the service
            // to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>How a user starts one of the built programs: mono program.exe arguments.</summary>
        public static ProcessStartInfo Mono(String exe, String arguments)
        {
            return new ProcessStartInfo("mono", Path.Combine(Bin, exe) + " " + arguments) { UseShellExecute = false };
        }

        public static void WaitUntil(Func<bool> ready)
        {
            // Up to 100 checks 100 ms apart, about ten seconds; it returns either way without
            // signalling a timeout.
            for (int i = 0; i < 100 && !ready(); i++)
                Thread.Sleep(100);
        }

        /// <summary>A config.xml in folder with the pairs, logging to folder/logs.</summary>
        public static String WriteConfig(String folder, String connection, params Pair[] pairs)
        {
            // Run "once" makes Main return after one pass; ComPort is the path where ModemTests
            // links the pseudo-terminal; LogPath "logs" resolves beside this config.
            Config config = new Config { Run = "once", Connection = connection, Idle = 5, ComPort = Path.Combine(folder, "ttyModem"), APN = "internet", LogPath = "logs" };
            foreach (Pair pair in pairs)
                config.Pairs.Add(pair);
            String file = Path.Combine(folder, "config.xml");
            using (StreamWriter sw = new StreamWriter(file))
            {
                new XmlSerializer(typeof(Config)).Serialize(sw, config);
            }
            return file;
        }

        public static Pair NewPair(String id, String host, String method, String source, String destination)
        {
            // LAN.Download turns this service path into /sync/px.php; the password is encrypted
            // because Program decrypts it.
            return new Pair { Id = id, Host = host, Service = "/sync/dn.php", Method = method, Source = source, Destination = destination,
                Login = WebServiceStandIn.Login, Password = Encrypt.EncryptPassword(WebServiceStandIn.Password) };
        }
    }
}
