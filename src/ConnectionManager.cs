/*
 * Routes connect, transfer and listing calls to the transport chosen in
 * SyncStruct.UseSyncTransport: the static Telit class for DIRECT_AT, a LAN instance for LAN, and
 * nothing for dial-up or unknown values. Open must come first, because it sets the Connected flag
 * that callers test, and Close resets that flag from the transport's own return value. For an
 * unhandled transport, the transfer methods return neutral results (0, false or null) instead of
 * throwing. The Appender and Downloader read those results as a failure or as nothing to do.
 */
using System;

namespace TallySync
{
    class ConnectionManager
    {
        public delegate void LogMessageEvent(LogLevel Code,String Owner, String EventMessage);
        public event LogMessageEvent LogMessage;
        private SyncStruct config;
        private Telit _telitModem;
        private LAN _lan;
        /// <summary>
        /// Reflects the last Open or Close result. Dial-up and unknown transports leave it false,
        /// so callers never reach a transfer on them.
        /// </summary>
        private Boolean _connected;
        //----------------------------------------
        public ConnectionManager(SyncStruct settings)
        {
            config = settings;
            _connected = false;
        }
        //----------------------------------------
        public Boolean Connected
        {
            get {return _connected;}
        }
        //----------------------------------------
        public Boolean Open()
        {
            try
            {
                switch (config.UseSyncTransport)
                {
                    case SyncStruct.SyncTransport.DIRECT_AT:
                        // Telit is used only through static calls, so its settings are applied
                        // before each Open rather than handed to a constructor.
                        Telit.ApplySettings(config);
                        _connected=Telit.Open();
                        break;
                    case SyncStruct.SyncTransport.GPRS_VIA_DIAL_UP_NETWORKING:
                        break;
                    case SyncStruct.SyncTransport.LAN:
                        // A new LAN object is made on each Open. Close and the transfer methods
                        // reach it only through this field.
                        _lan=new LAN(config);
                        _connected = _lan.Open();
                        break;
                    default:
                        break;
                }
                // A traffic session starts whenever the switch finishes without throwing,
                // including for transports that did not connect.
                Traffic.NewSession(config.LogPath);
            }
            catch (UnauthorizedAccessException uex)
            {
                EventLog.Log(LogLevel.DEBUG,"ConnectionManager",uex.Message);
                // On failure, Close resets _connected, and that value is what Open returns.
                Close();
            }
            catch (Exception ex)
            {
                EventLog.Log(LogLevel.DEBUG,"ConnectionManager",ex.Message);
                Close();
            }
            return _connected;
        }
        //----------------------------------------
        public Boolean Close()
        {
            switch (config.UseSyncTransport)
            {
                case SyncStruct.SyncTransport.DIRECT_AT:
                    // _connected takes whatever Close returns, so Connected after closing mirrors
                    // the transport's answer rather than being forced to false.
                    _connected=Telit.Close();
                    break;
                case SyncStruct.SyncTransport.GPRS_VIA_DIAL_UP_NETWORKING:
                    break;
                case SyncStruct.SyncTransport.LAN:
                    // _lan stays null until Open has run for LAN, so closing before opening does
                    // nothing.
                    if (_lan != null)
                        _connected=_lan.Close();
                    break;
                default:
                    break;
            }
            return _connected;
        }
        //----------------------------------------
        public Int64 Append(String filename, Byte []b,long filesize)
        {
            Int64 r = 0;
            switch (config.UseSyncTransport)
            {
                case SyncStruct.SyncTransport.DIRECT_AT:
                    // The Telit path checks the connection flag, while the LAN path below only
                    // checks that a LAN object exists.
                    if (_connected)
                    {
                        r=Telit.Append(filename,b,filesize);
                    }
                    break;
                case SyncStruct.SyncTransport.GPRS_VIA_DIAL_UP_NETWORKING:
                    break;
                case SyncStruct.SyncTransport.LAN:
                    if (_lan != null)
                    {
                        r=_lan.Append(filename,b,filesize);
                    }
                    break;
                default:
                    break;
            }

            // Returns 0 bytes for unhandled transports. Appender compares this with the range
            // length, so it reads as a failed send.
            return r;
        }
        //----------------------------------------
        public Int64 Upload(String filename, Byte []b)
        {
            Int64 r = 0;
            switch (config.UseSyncTransport)
            {
                case SyncStruct.SyncTransport.DIRECT_AT:
                    if (_connected)
                    {
                        r=Telit.Upload(filename, b);
                    }
                    break;
                case SyncStruct.SyncTransport.GPRS_VIA_DIAL_UP_NETWORKING:
                    break; 
                case SyncStruct.SyncTransport.LAN:
                    if (_lan != null)
                    {
                        r = _lan.Upload(filename, b);
                    }
                    break;
                default:
                    break;
            }
            return r;
        }
        //----------------------------------------
        public Boolean Download(String file)
        {
            // false for unhandled transports, which makes Downloader stop its loop at that file.
            Boolean r = false;
            switch (config.UseSyncTransport)
            {
                case SyncStruct.SyncTransport.DIRECT_AT:
                    if (_connected)
                    {
                        r=Telit.Download(file);
                    }
                    break;
                case SyncStruct.SyncTransport.GPRS_VIA_DIAL_UP_NETWORKING:
                    break;
                case SyncStruct.SyncTransport.LAN:
                    if (_lan != null)
                    {
                        r=_lan.Download(file);
                    }
                    break;
                default:
                    break;
            }
            return r;
        }
        //----------------------------------------
        public String [] GetFilesToDownload(long since)
        {
            // null when the modem is not connected or the transport is not handled; Downloader
            // reports null as no files to download.
            String[] r = null;
            switch (config.UseSyncTransport)
            {
                case SyncStruct.SyncTransport.DIRECT_AT:
                    if (_connected)
                    {
                        r = Telit.GetFilesToDownload(since);
                    }
                    break;
                case SyncStruct.SyncTransport.GPRS_VIA_DIAL_UP_NETWORKING:
                    break;
                case SyncStruct.SyncTransport.LAN:
                    if (_lan != null)
                    {
                        r = _lan.GetFilesToDownload(since);
                    }
                    break;
                default:
                    break;
            }
            return r;
        }	}
}
