// Stand-in for the Telit GPRS modem that TallySync drives with AT commands on a serial port; the
// device is not on these machines. It reads what Telit.cs writes on its standard input and answers
// on its standard output, each answer line as "\r\n" + line + "\r\n"; socat joins it to a
// pseudo-terminal, whose path the config gives as <comport>:
//   socat pty,raw,echo=0,link=<tty path> EXEC:"mono <path>/Modem.exe <port>"
// AT#SKTD=0,80,"<host>",<n> opens a TCP connection to <host>:<port>, the web service stand-in's
// port, and enters data mode, where bytes pass both ways until a read of exactly "+++" or the
// server closes the connection; then it answers NO CARRIER and is back in command mode.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TallySync.Stubs
{
    class Modem
    {
        static readonly Object outputLock = new Object();
        static Stream output;
        static int serverPort;
        static bool attached;
        static TcpClient socket;
        static Thread pump;

        static void Main(string[] args)
        {
            serverPort = Convert.ToInt32(args[0]);
            Stream input = Console.OpenStandardInput();
            output = Console.OpenStandardOutput();
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[4096];
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (pump != null && pump.IsAlive)
                {
                    ToServer(buffer, 0, n);
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    if (buffer[i] != '\r')
                    {
                        text.Append((char)buffer[i]);
                        continue;
                    }
                    // A command runs from its "AT" to the CR; bytes before it, such as "+++", are dropped.
                    String command = text.ToString();
                    text.Length = 0;
                    int at = command.IndexOf("AT");
                    if (at < 0)
                        continue;
                    Command(command.Substring(at));
                    if (pump != null && pump.IsAlive)
                    {
                        ToServer(buffer, i + 1, n - i - 1);
                        break;
                    }
                }
            }
        }

        static void Command(String command)
        {
            switch (command)
            {
                case "ATZ":
                case "ATE0":
                case "AT+CGATT=0":
                case "AT+CGACT=0,1":
                    break;
                case "AT+GMI":
                    Answer("TallySync modem stand-in");
                    break;
                case "AT+GMM":
                    Answer("GPRS modem");
                    break;
                case "AT+CIMI":
                    Answer("001010000000001");
                    break;
                case "AT+CSQ":
                    Answer("+CSQ: 20,0");
                    break;
                case "AT#GPRS?":
                    Answer(attached ? "#GPRS: 1" : "#GPRS: 0");
                    break;
                case "AT#GPRS=1":
                    attached = true;
                    Answer("+IP: 127.0.0.1");
                    break;
                case "AT#GPRS=0":
                    attached = false;
                    break;
                default:
                    if (command.StartsWith("AT#SKTD="))
                    {
                        Connect(command.Split('"')[1]);
                        return;
                    }
                    if (!command.StartsWith("AT+CGDCONT="))
                    {
                        Answer("ERROR");
                        return;
                    }
                    break;
            }
            Answer("OK");
        }

        static void Connect(String host)
        {
            if (attached)
            {
                try
                {
                    socket = new TcpClient(host, serverPort);
                    Answer("CONNECT");
                    pump = new Thread(FromServer);
                    pump.Start();
                    return;
                }
                catch (SocketException)
                {
                }
            }
            Answer("NO CARRIER");
        }

        static void ToServer(byte[] buffer, int offset, int count)
        {
            if (count == 3 && Encoding.ASCII.GetString(buffer, offset, count) == "+++")
            {
                socket.Client.Shutdown(SocketShutdown.Both);
                pump.Join();
            }
            else if (count > 0)
            {
                try
                {
                    socket.GetStream().Write(buffer, offset, count);
                }
                catch (Exception)
                {
                    // The server has just closed the connection: the bytes are lost, as on the air.
                }
            }
        }

        static void FromServer()
        {
            byte[] buffer = new byte[4096];
            int n;
            try
            {
                NetworkStream stream = socket.GetStream();
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (outputLock)
                    {
                        output.Write(buffer, 0, n);
                        output.Flush();
                    }
                }
            }
            catch (IOException)
            {
            }
            socket.Close();
            Answer("NO CARRIER");
        }

        static void Answer(String line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("\r\n" + line + "\r\n");
            lock (outputLock)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }
    }
}
