/*
 * Fetches new server files one by one, resuming from the time of the last file it downloaded. Run
 * starts DoDownload on a worker thread and waits for it. DoDownload opens a ConnectionManager and
 * asks it for entries newer than the stored time. For each entry it downloads the file and then
 * records that file's time in lastfiletime.tlu under LocalDataPath. The first failed download ends
 * the loop, so the stored time stays at the last success, and any HTTP status recognised in a
 * failure is returned from Run.
 */
using System;
using System.Threading;
using System.IO;

namespace TallySync
{
	//---------------------------------------------------------------------
	class Downloader
	{
		private readonly string LogMessageOwner="Downloader";
		private Thread _workThread;
		private SyncStruct config;
		private ConnectionManager _connection;
		/// <summary>
		/// Becomes true once a connection opens, even if downloads fail later. It is reset at each
		/// Run and exposed to the caller through UpdateLastSync.
		/// </summary>
		private bool _updateLastSync;
        private int _httpErrorCode;

        //------------------------------------------------------------
        public Downloader(SyncStruct c)
        {
			_workThread=null;
			_connection=null;
			config=c;
            _updateLastSync = false;
        }
        //-------------------------------------------------------------
        public Int32 Run()
        {
            _httpErrorCode = 0;
            try
            {
                _updateLastSync = false;
                _workThread = new Thread(new ThreadStart(DoDownload));
                _workThread.Name="Downloader Thread";
                _workThread.Start();
                // Join keeps Run blocking until DoDownload ends or Kill aborts the thread.
                _workThread.Join();
            }
            catch (Exception ex)
            {
                EventLog.Log(LogLevel.DEBUG, LogMessageOwner, ex.Message);
                _workThread.Abort();
            }
            return _httpErrorCode;
        }
        //------------------------------------------------------------
		public bool UpdateLastSync
		{
			get { return _updateLastSync;}
		}
        //-------------------------------------------------------------
        public void Kill()
        {
        	// Needs a prior Run, because until then _workThread is null.
        	_workThread.Abort();
        }
        //------------------------------------------------------------
        public void DoDownload()
        {
			EventLog.Log(LogLevel.DEBUG, LogMessageOwner,"DoDownload()");
            // The .tlu time is stored in LocalDataPath, so the run stops if that directory cannot
            // be created.
            if (!System.IO.Directory.Exists(config.LocalDataPath))
            {
                EventLog.Log(LogLevel.DEBUG, LogMessageOwner,"Creating Directory: " + config.LocalDataPath);
                try
                {
                    Directory.CreateDirectory(config.LocalDataPath);
                }
                catch (Exception ex)
                {
                    EventLog.Log(LogLevel.ERROR, LogMessageOwner, "Exception: " + ex.Message);
                    return;
                }
            }       
            _connection = new ConnectionManager(config);
			try
			{
			    if (!_connection.Connected)
			        _connection.Open();
			    if (_connection.Connected)
			    {
			        _updateLastSync = true;
			        // The stored time is sent as the lower bound. A first run, or a file too short
			        // to read, yields 0.
			        String[] files = _connection.GetFilesToDownload(GetTLU());
			        // A null list is reported as a success with nothing to download and ends the
			        // run; the finally block still closes the connection.
			        if (files == null)
			        {
                        EventLog.UpdateStatus(AppEvent.START_SYNC, "", false);
                        EventLog.UpdateStatus(AppEvent.SYNC_SUCCESS, String.Format("{0},DOWNLOAD,{1},No Files To Download", DateTime.Now.ToString(), config.Id), true);
                        return;
			        }
                    else
                    {
                        EventLog.UpdateStatus(AppEvent.START_SYNC, "", false);
                        EventLog.UpdateStatus(AppEvent.SYNC_SUCCESS, String.Format("{0},DOWNLOAD,{1},Found {2} Files To Download", DateTime.Now.ToString(), config.Id, files.Length - 1),true);
                    }
                    foreach (String f in files)
                    {
			            // Blank entries are skipped, so empty lines in the listing cause no error.
			            if (f.Trim()== "")
			                continue;
                        // Each entry has the form path,time. Example: "in/a.txt,637000" gives
                        // filepath "in/a.txt" and filetime 637000. An entry without a comma, or
                        // with a non-numeric time, throws, and the catch below reports it as a
                        // failure.
                        String filepath=f.Substring(0,f.IndexOf(','));
                        long filetime=Convert.ToInt64(f.Substring(f.IndexOf(',')+1));
                        EventLog.UpdateStatus(AppEvent.START_SYNC, String.Format("{0},DOWNLOAD,{1},{2},", DateTime.Now.ToString(), config.Id,filepath), false);
                        if (_connection.Download(filepath))
                        {
                            // The time advances after each success, so files already downloaded
                            // are not asked for again if a later one fails.
                            SetTLU(filetime);
                            EventLog.UpdateStatus(AppEvent.SYNC_SUCCESS, "SUCCESS",true);
                            EventLog.Log(LogLevel.DEBUG, LogMessageOwner, string.Format("Downloaded File {0}", filepath));
                        }
                        else
                        {
                            EventLog.UpdateStatus(AppEvent.SYNC_FAIL, "FAIL",true);
                            // Stopping at the first failure keeps the stored time at the last file
                            // that arrived, so the failed file is asked for again on the next run.
                            break;
                        }
                    }
			    }
			}
			catch (Exception ex)
			{
			    // Same text match as in Appender: the first pattern found sets the code, otherwise
			    // it stays 0.
			    if (ex.Message.Contains("(401) Unauthorized"))
                    _httpErrorCode = 401;
			    else if (ex.Message.Contains("(500) Internal Server Error"))
                    _httpErrorCode = 500;
			    else if (ex.Message.Contains("(403) Forbidden"))
                    _httpErrorCode = 403;
			    else if (ex.Message.Contains("(503)"))
                    _httpErrorCode = 503;

			    EventLog.UpdateStatus(AppEvent.SYNC_FAIL, String.Format("{0}, DOWNLOAD, {1}, {2}",DateTime.Now.ToString(),config.Id,ex.Message),true);
			    EventLog.Log(LogLevel.DEBUG, LogMessageOwner, ex.Message);
			}
			finally
			{
			    try
			    {
			        if (_connection != null)
			        {
			            if (_connection.Connected)
			                _connection.Close();
			        }
			    }
			    catch (Exception ex)
			    {
			        EventLog.UpdateStatus(AppEvent.SYNC_FAIL, String.Format("{0}, DOWNLOAD, {1}, {2}",DateTime.Now.ToString(),config.Id,ex.Message),true);
			        EventLog.Log(LogLevel.DEBUG, LogMessageOwner, ex.Message);
			    }
			}
		}
        //----------------------------------------
        private void SetTLU( long ticks)
        {
            // Joined by plain concatenation, so LocalDataPath needs a trailing separator.
            // FileMode.Create replaces the previous value with one 8-byte count.
            string filename = config.LocalDataPath + "lastfiletime.tlu";
            BinaryWriter b = new BinaryWriter(File.Open(filename, FileMode.Create, FileAccess.Write));
            b.Write(ticks);
            b.Flush();
            b.Close();
        }
		//----------------------------------------
        private long GetTLU()
        {
            long r = 0;
            string filename = config.LocalDataPath + "lastfiletime.tlu";
            // A missing file, or one shorter than 8 bytes, is rewritten as 0.
            if (File.Exists(filename) && new FileInfo(filename).Length >= sizeof(long))
            {
                using (BinaryReader b = new BinaryReader(File.Open(filename, FileMode.Open)))
                {
                    r = b.ReadInt64();
                }
            }
            else
            {
                r = CreateTLU();
            }
            return r;
        }
		//----------------------------------------
        private long CreateTLU()
        {
            String filename = config.LocalDataPath+"lastfiletime.tlu";
            long start = 0;
            BinaryWriter b = new BinaryWriter(File.Open(filename, FileMode.Create, FileAccess.Write));
            b.Write(start);
            b.Flush();
            b.Close();
            return start;
        }
		//------------------------------------------------------------------------
	}
}
