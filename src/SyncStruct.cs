using System;

namespace TallySync
{
    /// <summary>
    /// The settings of one pair's sync, handed to Uploader, Appender, Downloader and the transports.
    /// </summary>
    struct SyncStruct
    {
        public enum SyncTransport
        {
            DIRECT_AT,
            GPRS_VIA_DIAL_UP_NETWORKING,
            LAN
        };

        public String Id;
        public String LocalPath;
        public String LocalDataPath;
        public String RemotePath;
        public String Host;
        public String WebService;
        public String Login;
        public String Password;
        public String Proxy;
        public String LogPath;
        public String ModemComPort;
        public String ModemAPN;
        public int Idle;
        public SyncTransport UseSyncTransport;
    }
}
