/*
 * Drives a cellular modem over a serial port with AT commands and carries HTTP exchanges through
 * it, using static state shared by every method. ApplySettings must run first because Open and the
 * transfers read config. Open resets and queries the modem and attaches to the packet data
 * service. Append, Upload, GetFilesToDownload and Download each open a data connection, run one
 * HTTP request and reply, then escape back to command mode. An idle timer restarted after each
 * transfer detaches through UnAttach once config.Idle minutes pass; UnAttach refuses while
 * _workInProgress is set, and Open refuses while that timer-driven detach runs.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;


namespace TallySync
{
    class Telit
    {
        public delegate void IdleTimeExpiredEvent();
        public static event IdleTimeExpiredEvent IdleTimeExpired;

        /// <summary>
        /// The one serial connection every method writes to. Open creates it, and the transfers
        /// skip their work when it is null or closed. UnAttach reopens it if needed and closes it
        /// again in its finally block.
        /// </summary>
        private static SerialPort port;
        /// <summary>
        /// Set only by ApplySettings and read without checks. It must be assigned before Open,
        /// which reads the COM port and APN, and before the transfers, which read host, paths and
        /// credentials.
        /// </summary>
        private static SyncStruct config;
        private static System.Timers.Timer idleTimer;
        /// <summary>
        /// Seconds counted by idleTimer_Elapsed since the timer last started. It is reset to 0 by
        /// StartIdleTimer, by StopIdleTimer and on expiry.
        /// </summary>
        private static int idleTime;
        private static bool _isAttached;
        /// <summary>
        /// Set while Open, Close or a transfer is running. While it is true, UnAttach returns false
        /// without touching the modem.
        /// </summary>
        private static bool _workInProgress;
        /// <summary>
        /// True only while the idle handler is inside UnAttach; Open returns false during that
        /// window.
        /// </summary>
        private static bool _unattachInProgress;
        /// <summary>
        /// Kept so StopIdleTimer has a delegate to remove. Delegates compare equal by target and
        /// method, so removing it also unhooks the separate instance that StartIdleTimer adds.
        /// </summary>
        private static ElapsedEventHandler elapsedEventHandler;


        static Telit()
        {
            _isAttached = false;
            _workInProgress = false;
            _unattachInProgress = false;
            idleTimer = null;
            idleTime = 0;
            elapsedEventHandler = new ElapsedEventHandler(idleTimer_Elapsed);
        }


        public static bool IsAttached
        {
            get
            {
                return _isAttached;
            }
        }

        public static bool WorkInProgress
        {
            get
            {
                return _workInProgress;
            }
        }




        /// <summary>
        /// Creates a new 1000 ms timer on each call, so idleTime counts seconds from zero. Any
        /// previous timer is not stopped here, so callers run StopIdleTimer first.
        /// </summary>
        public static void StartIdleTimer()
        {
            idleTime = 0;
            idleTimer = new System.Timers.Timer(1000);
            idleTimer.Elapsed += new ElapsedEventHandler(idleTimer_Elapsed);
            idleTimer.Enabled = true;
        }


        /// <summary>
        /// Disables, unhooks and disposes the timer, then nulls it so a repeated call does nothing.
        /// idleTime resets even when no timer exists.
        /// </summary>
        private static void StopIdleTimer()
        {
            if (idleTimer != null)
            {
                idleTimer.Enabled = false;
                idleTimer.Elapsed -= elapsedEventHandler;
                idleTimer.Dispose();
                idleTimer = null;
            }
            idleTime = 0;
        }

        /// <summary>
        /// Runs on a timer thread once a second. With config.Idle = 5 the threshold is 5 * 60 = 300
        /// ticks, so the detach comes about five minutes after the last StartIdleTimer. UnAttach
        /// stops this timer itself. If a transfer holds _workInProgress, UnAttach returns early and
        /// leaves the timer running; idleTime was already reset, so the check repeats after another
        /// full period.
        /// </summary>
        private static void idleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            idleTime++;
            if (idleTime >= (config.Idle * 60))
            {
                _unattachInProgress = true;
                idleTime = 0;
                EventLog.Log(LogLevel.DEBUG, "ConnectionManager", "Idle Time Expired...UnAttach GPRS.");
                
                UnAttach();
                
                _unattachInProgress = false;
            }
        }




        public static void ApplySettings(SyncStruct settings)
        {
            config = settings;
        }


        /// <summary>
        /// Returns false at once if the idle handler is mid-detach. Otherwise it opens the port,
        /// brings the modem to a known command state and logs its identity and signal. It then
        /// reconciles the cached _isAttached with the modem's own attach status and attaches if
        /// needed, so true means the modem ends attached. If the port does not report open, the
        /// result stays false.
        /// </summary>
        public static bool Open()
        {
            if (_unattachInProgress)
            {
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Open() - Currently Un-Attaching From Previous Session.");
                return false;
            }
            else
            {
                _workInProgress = true;
                StopIdleTimer();
                bool response = false;
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Open()");
                // Uses 115200 baud, no parity and 8 data bits with RTS/CTS flow control. Lines end
                // at \n only, so strings from ReadLine keep any trailing \r. The 10 s ReadTimeout
                // is the session timeout that the transfers save and restore around their longer
                // waits.
                port = new SerialPort(config.ModemComPort, 115200, System.IO.Ports.Parity.None, 8);
                port.ReadTimeout = 10000;
                port.NewLine = "\n";
                port.Handshake = Handshake.RequestToSend;
                port.Open();
                if (port.IsOpen)
                {
                    string buffer = "";

                    // Full Initialisation
                    EscapeSequence();

                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "+++");
                    Thread.Sleep(1000);
                    // After the escape, ATZ is sent twice and ATE0 turns off command echo, with
                    // one-second pauses between them. DiscardInBuffer then drops whatever those
                    // replies left, so the first GetResponse below sees only the AT+GMI reply.
                    port.Write("ATZ\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "ATZ");
                    Thread.Sleep(1000);
                    port.Write("ATZ\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "ATZ");
                    Thread.Sleep(1000);
                    port.Write("ATE0\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "ATE0");
                    Thread.Sleep(1000);
                    port.DiscardInBuffer();

                    port.Write("AT+GMI\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "AT+GMI");
                    buffer = GetResponse();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    // GetResponse returns one CR LF framed line. A reply with an information line,
                    // such as the manufacturer name, yields that line first and needs a second
                    // read to consume the trailing OK. When the first line already contains OK,
                    // the second read is skipped.
                    if (!buffer.Contains("OK"))
                    {
                        buffer = GetResponse();
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    }

                    port.Write("AT+GMM\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "AT+GMM");
                    buffer = GetResponse();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    if (!buffer.Contains("OK"))
                    {
                        buffer = GetResponse();
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    }

                    // Defines packet context 1 as IP with the configured APN. Only one line is
                    // read here, and it is not checked for OK.
                    port.Write(String.Format("AT+CGDCONT=1,\"IP\",\"{0}\",,0,0\r\n", config.ModemAPN));
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", String.Format("AT+CGDCONT=1,\"IP\",\"{0}\",,0,0", config.ModemAPN));
                    buffer = GetResponse();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);

                    port.Write("AT+CIMI\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "AT+CIMI");
                    buffer = GetResponse();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    if (!buffer.Contains("OK"))
                    {
                        buffer = GetResponse();
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    }

                    port.Write("AT+CSQ\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "AT+CSQ");
                    buffer = GetResponse();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    // SignalQuality parses the +CSQ line read just above, so it has to run before
                    // buffer is overwritten by the OK read.
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", SignalQuality(buffer));
                    if (!buffer.Contains("OK"))
                    {
                        buffer = GetResponse();
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    }

                    port.Write("AT#GPRS?\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "AT#GPRS?");
                    buffer = GetResponse();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                    bool attached = false;
                    // A '#GPRS: 1' line in the query reply means the modem is already attached.
                    // The GetResponse that follows consumes the trailing OK line.
                    if (buffer.Contains("#GPRS: 1"))
                        attached = true;
                    buffer = GetResponse();

                    // Handles two mismatches. If the cache says attached but the modem is not, it
                    // re-attaches, and if that fails the block below tries once more. If the modem
                    // is attached but the cache is not, it adopts the modem's state and starts the
                    // idle timer. When the two agree, nothing happens here.
                    if (_isAttached && !attached)
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Modem was un-attached. Possible power loss at modem?");
                        _isAttached = Attach();
                    }
                    else if (!_isAttached & attached)
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Modem is already attached. Software restarted?");
                        _isAttached = true;
                        StartIdleTimer();
                    }

                    // Attach to GPRS Service
                    if (!_isAttached)
                    {
                        // On success the idle timer starts and the result is true. On failure the
                        // port is closed and the result is false.
                        if (Attach())
                        {
                            StartIdleTimer();
                            response = true;
                        }
                        else
                        {
                            Close();
                            UnAttach();
                            response = false;
                        }
                    }
                    else
                        response = true;
                }
                _workInProgress = false;
                return response;
            }
        }


        /// <summary>
        /// Closes the port if it exists and is open, logging rather than throwing on error. The
        /// attach state and idle timer are left as they are, and the return value is false in every
        /// case.
        /// </summary>
        public static bool Close()
        {
            _workInProgress = true;
            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Closing COM Port");
            try
            {
                if (port != null)
                {
                    if (port.IsOpen)
                    {
                        port.Close();
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", "COM Port Closed");
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", ex.Message);
            }
            _workInProgress = false;
            return false;
        }


        /// <summary>
        /// Sends the attach command and reads one line. A line containing '+IP' counts as success;
        /// one more line is then read to consume the following reply, and _isAttached is set here
        /// as well as by callers. An exact 'ERROR' line is logged, and any other line, such as a
        /// lone OK, also returns false.
        /// </summary>
        private static bool Attach()
        {
            bool response = false;
            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Attaching To GPRS");
            port.Write("AT#GPRS=1\r\n");
            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "AT#GPRS=1");
            string buffer = GetResponse();
            EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
            if (buffer.Contains("+IP"))
            {
                buffer = GetResponse();
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                _isAttached = true;
                response = true;
            }
            else if (buffer == "ERROR")
            {
                response = false;
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "ERROR Attaching To GPRS");
            }
            return response;
        }


        /// <summary>
        /// Refuses while _workInProgress is set. Otherwise it stops the idle timer, reopens the
        /// port if needed, escapes to command mode and sends three detach commands, reading one
        /// line after each. Only the first reply decides the result and clears _isAttached.
        /// Exceptions such as read timeouts are logged. The finally block closes the port on every
        /// path past the guard, so later transfers find it closed until Open runs again.
        /// </summary>
        public static bool UnAttach()
        {
            bool response = false;
            if (_workInProgress)
            {
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Work In Progress, abort unAttach");
                return false;
            }

            try
            {
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "UnAttaching GPRS");
                StopIdleTimer();
                if (!port.IsOpen)
                    port.Open();
                EscapeSequence();
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "+++");
                port.Write("AT#GPRS=0\r\n");
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "UnAttach() AT#GPRS=0");
                string buffer = GetResponse();
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                if (buffer.Contains("OK"))
                {
                    _isAttached = false;
                    response = true;
                }
                port.Write("AT+CGATT=0\r\n");
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "UnAttach() AT+CGATT=0");
                buffer = GetResponse();
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                port.Write("AT+CGACT=0,1\r\n");
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "UnAttach() AT+CGACT=0,1");
                buffer = GetResponse();
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
            }
            catch (Exception ex)
            {
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "UnAttach() - " + ex.Message);
            }
            finally
            {
                port.Close();
                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Modem Off-The-Air and COM Port Closed");
            }
            return response;
        }


        /// <summary>
        /// Posts the payload as a multipart form with dest, size and data fields and returns the
        /// value from the reply's bytes= line. It returns 0 when the port is missing or closed, the
        /// connection is refused, or no such line arrives. filesize is sent as given and need not
        /// equal b.Length. If a status read fails, UnAttach runs at the very end, after
        /// _workInProgress is cleared, so it is not refused.
        /// </summary>
        public static long Append(string filename, byte[] b, long filesize)
        {
            _workInProgress = true;
            long appendSize = 0;
            long count = 0;
            bool requireUnattach = false;
            StopIdleTimer();
            if (port != null)
            {
                if (port.IsOpen)
                {
                    // Saves the port's current timeout as the session value and raises it to 90 s
                    // for the connection and the server's first reply. Every path below restores
                    // it.
                    int sessionTimeout = port.ReadTimeout;
                    port.ReadTimeout = 90000;

                    // Asks the modem to connect to config.Host on port 80 and switch to data mode.
                    // The exchange proceeds only if the next line is exactly CONNECT; otherwise
                    // control goes straight to the escape below.
                    string connectCmd = String.Format("AT#SKTD=0,80,\"{0}\",0", config.Host);
                    port.Write(connectCmd + "\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", connectCmd);

                    string buffer = GetResponse();

                    StringBuilder sbHttpHeader = new StringBuilder();
                    StringBuilder sbHttpContent = new StringBuilder();

                    if (buffer == "CONNECT")
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                        Random r = new Random();
                        // A random number from 100000 to 999998 serves as the multipart boundary.
                        // The same string opens each part, appears in the Content-Type header and
                        // closes the body in upContentFooter.
                        string seperator = r.Next(100000, 999999).ToString();

                        // Outbound HTTP Parameters are sent based on seperator
                        sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                        sbHttpContent.Append("Content-Disposition: form-data; name=\"dest\"\r\n");
                        sbHttpContent.Append("\r\n");
                        sbHttpContent.Append(String.Format("{0}\r\n", config.RemotePath));

                        sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                        sbHttpContent.Append("Content-Disposition: form-data; name=\"size\"\r\n");
                        sbHttpContent.Append("\r\n");
                        sbHttpContent.Append(String.Format("{0}\r\n", filesize));

                        sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                        sbHttpContent.Append(String.Format("Content-Disposition: form-data; name=\"data\"; filename=\"{0}\"\r\n", filename));
                        sbHttpContent.Append("Content-Type: application/octet-stream\r\n");
                        sbHttpContent.Append("\r\n");

                        string upContentHeader = sbHttpContent.ToString();
                        string upContentFooter = String.Format("\r\n--{0}--\r\n", seperator);

                        sbHttpHeader.Append(String.Format("POST {0} HTTP/1.1\r\n", config.WebService));
                        sbHttpHeader.Append(String.Format("Host: {0}\r\n", config.Host));
                        sbHttpHeader.Append("Connection: keep-alive\r\n");
                        sbHttpHeader.Append(String.Format("Authorization: {0}\r\n", HttpHelper.HttpAuthorizationString(config.Login, config.Password)));
                        
                        sbHttpHeader.Append(String.Format("Content-Type: multipart/form-data; boundary={0}\r\n", seperator));
                        // Content-Length covers the part headers, the raw bytes and the closing
                        // boundary. The three writes below send exactly those pieces after the
                        // HTTP headers.
                        sbHttpHeader.Append(String.Format("Content-Length: {0}\r\n", upContentHeader.Length + b.Length + upContentFooter.Length));
                        sbHttpHeader.Append("\r\n");

                        sbHttpHeader.Append(upContentHeader);
                        port.Write(sbHttpHeader.ToString());
                        port.Write(b, 0, b.Length);
                        port.Write(upContentFooter);
                        // count gathers bytes sent and received for the Traffic counter. Here it
                        // adds the headers, payload and footer.
                        count += sbHttpHeader.Length + b.Length + upContentFooter.Length;
                        
                        string sValue = "";
                        int retry = 5;
                        // Reads up to five lines looking for 200 OK, so a few lines before the
                        // status line are tolerated. A failed read sets requireUnattach even if a
                        // later read succeeds. After the loop, only the last line read decides
                        // success.
                        for (int i = 0; i < retry; i++)
                        {
                            try
                            {
                                sValue = port.ReadLine();
                                EventLog.Log(LogLevel.DEBUG, "Telit.cs", sValue);
                                if (sValue.Contains("200 OK"))
                                {
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Expecting HTTP Response - " + ex.Message);
                                requireUnattach = true;
                            }
                        }
                        if (sValue.Contains("200 OK"))
                        {
                            // Once the status is seen, the shorter session timeout returns, so the
                            // wait after the server's last line is brief. Because NewLine is \n,
                            // lines keep their trailing \r. The loop ends on an exactly empty line
                            // or on a TimeoutException, which the catch below treats as the end of
                            // the reply.
                            port.ReadTimeout = sessionTimeout;
                            try
                            {
                                while ((sValue = port.ReadLine()) != "")
                                {
                                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", sValue);
                                    count += sValue.Length;
                                    if (sValue.ToLower().Contains("bytes="))
                                    {
                                        // For 'Bytes=2048\r' the text after the first '=' is
                                        // '2048\r', trimmed to '2048' and parsed. A non-numeric
                                        // value throws FormatException, which this try does not
                                        // catch, so it leaves the method.
                                        string sMulti = sValue.Substring(sValue.IndexOf('=') + 1).Trim(new char[] {'\r', '\n'});
                                        appendSize = System.Convert.ToInt64(sMulti);
                                    }
                                }
                            }
                            catch (System.TimeoutException)
                            {
                                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "No more data available from server");
                                port.ReadTimeout = sessionTimeout;
                            }
                            Traffic.AddCount(count);
                        }
                    }
                    // Whatever happened above, the timeout is restored and the escape sequence
                    // returns the modem to command mode. A NO CARRIER line confirms the data
                    // connection ended; any other line or a timeout is only logged.
                    port.ReadTimeout = sessionTimeout;
                    EscapeSequence();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "+++");
                    try
                    {
                        buffer = GetResponse();
                        if (buffer == "NO CARRIER")
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                        }
                        else
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Escape sequence did not result in NO CARRIER");
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Waiting for NO CARRIER - " + ex.Message);
                    }


                }
            }
            // The idle timer restarts before _workInProgress clears. UnAttach runs only after the
            // flag is false, because it refuses while the flag is set.
            StartIdleTimer();
            _workInProgress = false;
            if (requireUnattach)
            {
                UnAttach();
            }
            return appendSize;
        }


        /// <summary>
        /// Runs the same exchange as Append, with three differences. The form carries only dest and
        /// data fields, and the connect command ends in 255 instead of 0. A single line is read for
        /// the status, so 200 OK must be the first line after the payload. The return value comes
        /// from the reply's bytes= line, or is 0.
        /// </summary>
        public static long Upload(string filename, byte[] b)
        {
            _workInProgress = true;
            long multifileSize = 0;
            long count = 0;
            bool requireUnattach = false;
            StopIdleTimer();
            if (port != null)
            {
                if (port.IsOpen)
                {
                    int sessionTimeout = port.ReadTimeout;
                    port.ReadTimeout = 90000;

                    string connectCmd = String.Format("AT#SKTD=0,80,\"{0}\",255", config.Host);
                    port.Write(connectCmd + "\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", connectCmd);

                    string buffer = GetResponse();

                    StringBuilder sbHttpHeader = new StringBuilder();
                    StringBuilder sbHttpContent = new StringBuilder();

                    if (buffer == "CONNECT")
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                        Random r = new Random();
                        string seperator = r.Next(100000, 999999).ToString();

                        // Outbound HTTP Parameters are sent based on seperator
                        sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                        sbHttpContent.Append("Content-Disposition: form-data; name=\"dest\"\r\n");
                        sbHttpContent.Append("\r\n");
                        sbHttpContent.Append(String.Format("{0}\r\n", config.RemotePath));
                        sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                        sbHttpContent.Append(String.Format("Content-Disposition: form-data; name=\"data\"; filename=\"{0}\"\r\n", filename));
                        sbHttpContent.Append("Content-Type: application/octet-stream\r\n");
                        sbHttpContent.Append("\r\n");

                        string upContentHeader = sbHttpContent.ToString();
                        string upContentFooter = String.Format("\r\n--{0}--\r\n", seperator);

                        sbHttpHeader.Append(String.Format("POST {0} HTTP/1.1\r\n", config.WebService));
                        sbHttpHeader.Append(String.Format("Host: {0}\r\n", config.Host));
                        sbHttpHeader.Append("Connection: keep-alive\r\n");
                        sbHttpHeader.Append(String.Format("Authorization: {0}\r\n", HttpHelper.HttpAuthorizationString(config.Login, config.Password)));
                        
                        sbHttpHeader.Append(String.Format("Content-Type: multipart/form-data; boundary={0}\r\n", seperator));
                        sbHttpHeader.Append(String.Format("Content-Length: {0}\r\n", upContentHeader.Length + b.Length + upContentFooter.Length));
                        sbHttpHeader.Append("\r\n");

                        sbHttpHeader.Append(upContentHeader);
                        port.Write(sbHttpHeader.ToString());
                        port.Write(b, 0, b.Length);
                        port.Write(upContentFooter);
                        count += sbHttpHeader.Length + b.Length + upContentFooter.Length;
                        
                        string sValue = "";
                        try
                        {
                            // Only one read is made. A failure here leaves sValue empty, skips the
                            // reply parsing and sets requireUnattach.
                            sValue = port.ReadLine();
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", sValue);
                        }
                        catch (Exception ex)
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Expecting HTTP Response - " + ex.Message);
							requireUnattach = true;
                        }
                        if (sValue.Contains("200 OK"))
                        {
                            port.ReadTimeout = sessionTimeout;
                            try
                            {
                                while ((sValue = port.ReadLine()) != "")
                                {
                                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", sValue);
                                    count += sValue.Length;
                                    if (sValue.ToLower().Contains("bytes="))
                                    {
                                        string sMulti = sValue.Substring(sValue.IndexOf('=') + 1).Trim(new char[] {'\r', '\n'});
                                        // Parsed the same way as in Append; 'Bytes=10240\r' gives
                                        // 10240.
                                        multifileSize = System.Convert.ToInt64(sMulti);
                                    }
                                }
                            }
                            catch (System.TimeoutException)
                            {
                                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "No more data available from server");
                                port.ReadTimeout = sessionTimeout;
                            }
                            Traffic.AddCount(count);
                        }
                    }
                    port.ReadTimeout = sessionTimeout;
                    EscapeSequence();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "+++");
                    try
                    {
                        buffer = GetResponse();
                        if (buffer == "NO CARRIER")
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                        }
                        else
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Escape sequence did not result in NO CARRIER");
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Waiting for NO CARRIER - " + ex.Message);
                    }
                }
            }
            StartIdleTimer();
            _workInProgress = false;
            if (requireUnattach)
            {
                UnAttach();
            }
            return multifileSize;
        }


        /// <summary>
        /// This function is used to obtain the list of files to download.
        /// </summary>
        /// <returns>List of file names</returns>
        public static string[] GetFilesToDownload(long newerThan)
        {
            // Posts dest and since fields with no file part, allowing 60 s for the first reply.
            // Each reply line containing uri= contributes its value, followed by ';', to
            // listFiles.
            StringBuilder listFiles = new StringBuilder();
            bool requireUnattach = false;
            int fileCount = 0;
            _workInProgress = true;
            long count = 0;
            StopIdleTimer();
            if (port != null)
            {
                if (port.IsOpen)
                {
                    int sessionTimeout = port.ReadTimeout;
                    port.ReadTimeout = 60000;

                    string connectCmd = String.Format("AT#SKTD=0,80,\"{0}\",255", config.Host);
                    port.Write(connectCmd + "\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", connectCmd);

                    string buffer = GetResponse();

                    StringBuilder sbHttpHeader = new StringBuilder();
                    StringBuilder sbHttpContent = new StringBuilder();

                    if (buffer == "CONNECT")
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                        Random r = new Random();
                        string seperator = r.Next(100000, 999999).ToString();

                        // Outbound HTTP Parameters are sent based on seperator
                        sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                        sbHttpContent.Append("Content-Disposition: form-data; name=\"dest\"\r\n");
                        sbHttpContent.Append("\r\n");
                        sbHttpContent.Append(String.Format("{0}\r\n", config.RemotePath));
                        sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                        sbHttpContent.Append("Content-Disposition: form-data; name=\"since\"\r\n");
                        sbHttpContent.Append("\r\n");
                        sbHttpContent.Append(String.Format("{0}\r\n", newerThan.ToString()));

                        string upContentHeader = sbHttpContent.ToString();
                        string upContentFooter = String.Format("\r\n--{0}--\r\n", seperator);

                        sbHttpHeader.Append(String.Format("POST {0} HTTP/1.1\r\n", config.WebService));
                        sbHttpHeader.Append(String.Format("Host: {0}\r\n", config.Host));
                        sbHttpHeader.Append(String.Format("Authorization: {0}\r\n", HttpHelper.HttpAuthorizationString(config.Login, config.Password)));

                        sbHttpHeader.Append(String.Format("Content-Type: multipart/form-data; boundary={0}\r\n", seperator));
                        // There is no payload here, so Content-Length covers only the form fields
                        // plus the closing boundary written separately below.
                        sbHttpHeader.Append(String.Format("Content-Length: {0}\r\n", upContentHeader.Length + upContentFooter.Length));
                        sbHttpHeader.Append("\r\n");

                        sbHttpHeader.Append(upContentHeader);
                        port.Write(sbHttpHeader.ToString());
                        port.Write(upContentFooter);
                        count += sbHttpHeader.Length;

                        string sValue = "";
                        try
                        {
                            sValue = port.ReadLine();
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", sValue);
                        }
                        catch (Exception ex)
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Expecting HTTP Response - " + ex.Message);
							requireUnattach = true;
                        }
                        if (sValue.Contains("200 OK"))
                        {
                            port.ReadTimeout = sessionTimeout;
                            try
                            {
                                while ((sValue = port.ReadLine()) != "")
                                {
                                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", sValue);
                                    count += sValue.Length;
                                    if (sValue.ToLower().Contains("uri="))
                                    {
                                        // The split is at the first '=' in the line, so
                                        // 'uri=docs/a.txt\r' appends 'docs/a.txt;' and any later
                                        // '=' signs stay in the value.
                                        listFiles.Append(sValue.Substring(sValue.IndexOf('=') + 1).Trim(new char[] { '\r', '\n' }) + ";");
                                        fileCount++;
                                    }
                                }
                            }
                            catch (System.TimeoutException)
                            {
                                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "No more data available from server");
                                port.ReadTimeout = sessionTimeout;
                            }
                            Traffic.AddCount(count);
                        }
                    }
                    port.ReadTimeout = sessionTimeout;
                    EscapeSequence();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "+++");
                    try
                    {
                        buffer = GetResponse();
                        if (buffer == "NO CARRIER")
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                        }
                        else
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Escape sequence did not result in NO CARRIER");
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Waiting for NO CARRIER - " + ex.Message);
                    }
                }
            }
            StartIdleTimer();
            _workInProgress = false;
            if (requireUnattach)
            {
                UnAttach();
            }
            // Every entry ends with ';', so the split array has a final empty element: two uri
            // lines give ['a.txt', 'b.txt', '']. With no uri lines, including when no connection
            // was made, the method returns null rather than an empty array.
            if (fileCount > 0)
                return listFiles.ToString().Split(new char[] { ';' });
            else
                return null;
        }


        /// <summary>
        /// Fetches one file with an HTTP/1.0 GET and writes the body into config.LocalPath under
        /// the file's name part. Header lines are read until the blank one, the length is taken
        /// from Content-Length, and then exactly that many bytes are copied from the port. True
        /// means the byte loop finished without an exception. A timeout in the middle of the body
        /// leaves a partial file on disk and returns false.
        /// </summary>
        public static bool Download(string file)
        {
            bool response = false;
            bool requireUnattach = false;
            _workInProgress = true;
            long count = 0; 
            StopIdleTimer();
            if (port != null)
            {
                if (port.IsOpen)
                {
                    int sessionTimeout = port.ReadTimeout;
                    port.ReadTimeout = 90000;

                    string connectCmd = String.Format("AT#SKTD=0,80,\"{0}\",255", config.Host);
                    port.Write(connectCmd + "\r\n");
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", connectCmd);

                    string buffer = GetResponse();

                    StringBuilder sbHttpHeader = new StringBuilder();

                    if (buffer == "CONNECT")
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", HttpUtility.UrlPathEncode(file));
                        // The GET target is the configured web service path with 'dn.php' replaced
                        // by 'px.php', plus the URL-path-encoded file name as the f query value. A
                        // path without 'dn.php' is used unchanged.
                        string webService = config.WebService.Replace("dn.php", "px.php");
                        string getFileCmd = webService + "?f=" + HttpUtility.UrlPathEncode(file);
                        
                        sbHttpHeader.Append(String.Format("GET {0} HTTP/1.0\r\n", getFileCmd));
                        sbHttpHeader.Append(String.Format("Host: {0}\r\n", config.Host));
                        sbHttpHeader.Append(String.Format("Authorization: {0}\r\n", HttpHelper.HttpAuthorizationString(config.Login, config.Password)));
                        sbHttpHeader.Append("\r\n");
                        port.Write(sbHttpHeader.ToString());

                        count += sbHttpHeader.Length;

                        string sValue = "";
                        try
                        {
                            sValue = port.ReadLine();
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", sValue);

                        }
                        catch (Exception ex)
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Expecting HTTP Response - " + ex.Message);
							requireUnattach = true;
                        }
                        if (sValue.Contains("200 OK"))
                        { 
                            int contentLength = 0;
                            int read = 0;

                            port.ReadTimeout = sessionTimeout;

                            FileStream fs = null;
                            BinaryWriter bw = null;

                            try
                            {
                                // Header lines end in \r because NewLine is \n, so the exact
                                // string '\r' is the blank line that closes the headers.
                                while ((sValue = port.ReadLine()) != "\r")
                                {
                                    count += sValue.Length;
                                    if (sValue.Contains("Content-Length:"))
                                    {
                                        // For 'Content-Length: 2048\r' the text after ':' is
                                        // trimmed to '2048'. The match is case-sensitive. Without
                                        // a matching header, contentLength stays 0 and an empty
                                        // file is created.
                                        contentLength = System.Convert.ToInt32(sValue.TrimEnd(new char[] { '\r', '\n' }).Substring(sValue.IndexOf(':') + 1).Trim());
                                    }
                                }
                                // File.Create overwrites any existing file of that name.
                                // Path.GetFileName keeps only the last segment of the requested
                                // path, and a backslash separator is added after LocalPath here.
                                fs = File.Create(config.LocalPath + @"\" + Path.GetFileName(file));
                                bw = new BinaryWriter(fs); 
                                // Bytes are read one at a time under the session timeout. A pause
                                // longer than that between bytes ends the download through a
                                // TimeoutException.
                                while (read < contentLength)
                                {
                                    bw.Write((byte)port.ReadByte());
                                    read++;
                                    count++;
                                }
                                bw.Close();
                                if (read == contentLength)
                                    response = true;
                                response = true;
                            }
                            catch (System.TimeoutException)
                            {
                                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "No more data available from server");
                                port.ReadTimeout = sessionTimeout;
                            }
                            catch (Exception ex)
                            {
                                EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Download - " + ex.Message);
                            }
                            finally
                            {
                                // Closing the writer also closes fs. The empty catch stops a
                                // second close from throwing out of the finally block.
                                try
                                {
                                    if (bw != null)
                                        bw.Close();
                                }
                                catch (Exception)
                                {
                                }
                            }
                            
                            Traffic.AddCount(count);
                        }
                    }
                    port.ReadTimeout = sessionTimeout;
                    EscapeSequence();
                    EventLog.Log(LogLevel.DEBUG, "Telit.cs", "+++");
                    try
                    {
                        buffer = GetResponse();
                        if (buffer == "NO CARRIER")
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", buffer);
                        }
                        else
                        {
                            EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Escape sequence did not result in NO CARRIER");
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLog.Log(LogLevel.DEBUG, "Telit.cs", "Waiting for NO CARRIER - " + ex.Message);
                    }
                }
            }
            StartIdleTimer();
            _workInProgress = false;
            if (requireUnattach)
            {
                UnAttach();
            }
            return response;
        }


        /// <summary>
        /// Reads one line with GetResponse and reports whether it equals checkString exactly, so
        /// extra spaces or text make it false.
        /// </summary>
        private static bool CheckFor(string checkString)
        {
            string sValue = GetResponse();
            return sValue == checkString;
        }
        

        /// <summary>
        /// Returns one modem line, framed as CR LF text CR, using a small state machine. State 0
        /// skips bytes up to the first CR, 10 waits for LF, 20 collects characters until the next
        /// CR, and 30 returns after reading one more byte, normally the closing LF. For
        /// '\r\nOK\r\n' it returns 'OK' and consumes all six bytes. A read timeout surfaces as a
        /// TimeoutException from ReadByte, and any text before the first CR is dropped.
        /// </summary>
        private static string GetResponse()
        {
            int state = 0;
            int c;
            StringBuilder sb = new StringBuilder();
            while ((c = port.ReadByte()) != -1)
            {
                switch (state)
                {
                    case 0:
                        if (c == 13)
                            state = 10;
                        break;
                    case 10:
                        if (c == 10)
                            state = 20;
                        else
                            state = 10;
                        break;
                    case 20:
                        if (c == 13)
                            state = 30;
                        else
                            sb.Append((char)c);
                        break;
                    case 30:
                        return sb.ToString();
                }
            }
            return sb.ToString();
        }


        /// <summary>
        /// Leaves two seconds of silence on each side of '+++', the guard time a Hayes-style modem
        /// needs to treat it as an escape to command mode rather than data. Each call therefore
        /// takes about four seconds.
        /// </summary>
        private static void EscapeSequence()
        {
            Thread.Sleep(2000);
            port.Write("+++");
            Thread.Sleep(2000);
        }


        /// <summary>
        /// Turns a +CSQ reply line into text, using the number between the first ':' and the first
        /// ',' as the signal code. Codes 0, 1 and 31 have fixed texts, 2 to 30 map to dBm in 2 dB
        /// steps, and other values such as 99 give the not-known text. A line without ',' or with a
        /// non-numeric code throws inside the try, which logs the error and returns an empty
        /// string.
        /// </summary>
        private static string SignalQuality(string csq)
        {
            string response = "";
            try
            {
                int signalStart = csq.IndexOf(':') + 1;
                int signalStop = csq.IndexOf(',') - signalStart;
                int signalCount = System.Convert.ToInt32(csq.Substring(signalStart, signalStop).Trim());

                if (signalCount == 0)
                {
                    response = "Signal is < -113dBm - No Coverage";
                }
                else if (signalCount == 1)
                {
                    response = "Signal is -111dBm - Poor Coverage";
                }
                else if ((signalCount >= 2) && (signalCount <= 30))
                {
                    // For '+CSQ: 15,99' the code is 15, giving -109 + 13 * 2 = -83 dBm and (-83 +
                    // 109) / 56 = 0.4643, shown as 46.43%. Code 2 gives -109 dBm and 0.00%, and
                    // code 30 gives -53 dBm and 100.00%.
                    int signalStrength = -109 + (signalCount - 2) * 2;
                    double signalPercent = ((double)signalStrength + 109) / 56;
                    response = String.Format("Signal is {0}dBm - {1:F2}%", signalStrength, signalPercent * 100);
                }
                else if (signalCount == 31)
                {
                    response = "Signal is -51dBm - 100%";
                }
                else
                {
                    response = "Signal is not known or not detectable";
                }
            }
            catch (Exception ex)
            {
                EventLog.Log(LogLevel.DEBUG, "SignalQuality()", ex.Message);
            }
            return response;
        }
    }
}
