/*
 * Keeps a session count and a running total of modem traffic in a two-line text file, session
 * first and total second, which is read and rewritten on every change. NewSession must run first
 * to set the directory prefix; until then, the file name is relative to the working directory.
 */
using System;
using System.IO;

namespace TallySync
{
    class Traffic
    {
        static string TrafficFile = "TALLYSYNC_Traffic.txt";
        static string _logpath = "";
        static long currentSession = 0;
        static long currentTotal = 0;

        /// <summary>
        /// LogPath is joined to the file name with no separator, so it needs its own trailing one.
        /// The stored total is kept and the session count restarts at 0. Read or write errors are
        /// swallowed.
        /// </summary>
        public static void NewSession(string LogPath)
        {
            try
            {
                _logpath = LogPath;

                if (File.Exists(_logpath + TrafficFile))
                {
                    using (StreamReader sr = new StreamReader(_logpath + TrafficFile))
                    {
                        currentSession = System.Convert.ToInt64(sr.ReadLine());
                        currentTotal = System.Convert.ToInt64(sr.ReadLine());
                    }
                }

                currentSession = 0;

                using (StreamWriter sw = new StreamWriter(_logpath + TrafficFile, false))
                {
                    sw.WriteLine(currentSession);
                    sw.WriteLine(currentTotal);
                }
            }
            catch (Exception)
            {
            }
        }


        public static void ClearCounters()
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(_logpath + TrafficFile, false))
                {
                    sw.WriteLine(0);
                    sw.WriteLine(0);
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Rereads both counters from the file before adding n, so the file rather than memory
        /// holds the running values. Adding 512 to a file holding 1000 and 5000 writes 1512 and
        /// 6512.
        /// </summary>
        public static void AddCount(long n)
        {
            try
            {
                if (File.Exists(_logpath + TrafficFile))
                {
                    using (StreamReader sr = new StreamReader(_logpath + TrafficFile))
                    {
                        currentSession = System.Convert.ToInt64(sr.ReadLine());
                        currentTotal = System.Convert.ToInt64(sr.ReadLine());
                    }
                }
                currentSession += n;
                currentTotal += n;

                using (StreamWriter sw = new StreamWriter(_logpath + TrafficFile, false))
                {
                    sw.WriteLine(currentSession);
                    sw.WriteLine(currentTotal);
                }

                EventLog.Log(LogLevel.DEBUG, "Traffic Counter", String.Format("Data Count: Session={0}B, Total={1}B", currentSession, currentTotal));
            }
            catch (Exception)
            {
            }
        }
    }
}
