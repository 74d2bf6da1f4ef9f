/*
 * Pushes the growth of each local file to the server, oldest file first, and remembers per file
 * how many bytes the server already holds. Run starts DoAppend on a worker thread and waits for
 * it. DoAppend lists the entries under LocalPath and compares each file's size with the count kept
 * in a small .tls file under LocalDataPath. It then sends only the new tail through one
 * ConnectionManager shared by the whole loop. The count moves forward only after the server
 * reports every byte, so a failed send is retried from the same offset on the next run, and any
 * HTTP status recognised in a failure is handed back to Run's caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace TallySync
{
	//---------------------------------------------------------------------
	class Appender
	{
		private readonly String LogMessageOwner="Appender";
		/// <summary>
		/// Created by Run. Kill aborts it from another thread, so Kill needs Run to have been
		/// called first; before that this field is null.
		/// </summary>
		private Thread _workThread;
		private SyncStruct config;
		private ConnectionManager _connection;
        /// <summary>
        /// Written by the worker thread and read by Run only after Join. The value returned is
        /// therefore the one the last DoAppend left, and 0 means no recognised HTTP status.
        /// </summary>
        private int _httpErrorCode;
		public Appender(SyncStruct c)
		{
			_workThread=null;
			_connection=null;
			config=c;
		}
        //-------------------------------------------------------------
        public Int32 Run()
        {
            _httpErrorCode = 0;
            try
            {
                _workThread = new Thread(new ThreadStart(DoAppend));
                _workThread.Name="Appender Thread";
                _workThread.Start();
                // Join makes Run synchronous: it returns only once DoAppend has finished or has
                // been aborted through Kill.
                _workThread.Join();
            }
            catch (Exception ex)
            {
                EventLog.Log(LogLevel.DEBUG, LogMessageOwner, ex.Message);
                _workThread.Abort();
            }
            return _httpErrorCode;
        }
        //-------------------------------------------------------------
        public void Kill()
        {
        	_workThread.Abort();
        }
		//------------------------------------------------------------
        private void DoAppend()
        {
			// get a list of all the files
			IComparer dc = new DateComparer();
            // Files are read from LocalPath, while their byte counters live in LocalDataPath; the
            // two directories are separate settings.
            DirectoryInfo info = new DirectoryInfo( config.LocalPath );
			FileSystemInfo []files;
            // The .tls counters are written into LocalDataPath, so if it cannot be created nothing
            // could be recorded, and the run stops before touching the server.
            if (!Directory.Exists(config.LocalDataPath))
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
			try
			{
			    files = info.GetFileSystemInfos();
			    // DateComparer orders entries by LastWriteTime ascending, so the oldest file is
			    // sent first. Directories compare as the earliest time and are skipped by the
			    // attribute test below.
			    Array.Sort(files, dc);
			    // One connection serves the whole loop. It is opened lazily for the first file
			    // that needs sending and closed in the finally block.
			    _connection=new ConnectionManager(config);
			    for (int i = 0; i < files.Length; i++)
			    {
			        if ((files[i].Attributes & FileAttributes.Directory) != FileAttributes.Directory)
			        {
			            long LocalFileSize=(new FileInfo(files[i].FullName)).Length;
			            // GetTLS creates a zero counter when none exists, so a file seen for the
			            // first time is sent from byte 0.
			            long serverByteCount=GetTLS(files[i].FullName); 
			            if (LocalFileSize > serverByteCount) // the file has changed, so append the new stuff
			            {
                            EventLog.Log(LogLevel.DEBUG, LogMessageOwner,Path.GetFileName(files[i].FullName));
			            }
			            else if (LocalFileSize < serverByteCount)
			            {
			                // A local file shorter than its counter has been replaced or
			                // truncated, so the counter is reset to 0 and the whole file is sent
			                // again. Example: local 800 bytes, counter 1000, counter reset to 0,
			                // then 800 > 0 sends all 800 bytes.
			                EventLog.UpdateStatus(AppEvent.START_SYNC, string.Format("{0},APPEND,{1},{2} is smaller than recorded size, resetting TLS",DateTime.Now.ToString(),config.Id,Path.GetFileName(files[i].FullName)),true);
                            EventLog.Log(LogLevel.DEBUG, LogMessageOwner, Path.GetFileName(files[i].FullName) + " is smaller than the recorded size, resetting TLS file to zero.");
                            serverByteCount = CreateTLS(config.LocalDataPath + Path.GetFileName(files[i].FullName) + ".tls");
			            }
			            // Re-tested after the possible reset. Example: local 1500, counter 1000,
			            // so bytes 1000 to 1499 are sent and the counter becomes 1500. Equal sizes
			            // send nothing.
			            if (LocalFileSize > serverByteCount)
			            {
                            EventLog.Log(LogLevel.DEBUG, config.Id,string.Format("Appending {0}", Path.GetFileName(files[i].FullName)));
			                // The status is written without a line end here and finished by
			                // SUCCESS or FAIL below, which forms one status line per file.
			                EventLog.UpdateStatus(AppEvent.START_SYNC, string.Format("{0},APPEND,{1},{2},",DateTime.Now.ToString(),config.Id,Path.GetFileName(files[i].FullName)),false);
			                if (!_connection.Connected)
			                {
			                    _connection.Open();
			                }
			                if (_connection.Connected)
			                {
			                    if (SendBytesToServer(files[i].FullName, serverByteCount, LocalFileSize))
			                    {
			                        // The counter advances only after a full send. On failure it
			                        // stays put, and the same byte range is tried again next run.
			                        SetTLS(files[i].FullName, LocalFileSize);
			                        EventLog.UpdateStatus(AppEvent.SYNC_SUCCESS, "SUCCESS",true);
                                    EventLog.Log(LogLevel.DEBUG, config.Id, string.Format("Success Appending {0}", Path.GetFileName(files[i].FullName)));
                                    EventLog.Log(LogLevel.DEBUG, LogMessageOwner, string.Format("Updated TLS for {0} from {1} to {2}",files[i].FullName,serverByteCount,LocalFileSize));
			                    }
			                    else
			                    {
			                        EventLog.UpdateStatus(AppEvent.SYNC_FAIL, "FAIL",true);
									EventLog.Log(LogLevel.DEBUG, config.Id, string.Format("Error Appending {0} ",Path.GetFileName(files[i].FullName)));
			                    }
			                }
			                else
			                {
			                    // Open did not succeed; the loop goes on and calls Open again for
			                    // the next file that needs sending.
			                    EventLog.UpdateStatus(AppEvent.SYNC_FAIL,"FAIL",true);
			                }
                        }
			        }
			    }
			}
            catch (FileNotFoundException fnfe)
            {
                EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}",fnfe.Message),true);
                EventLog.Log(LogLevel.DEBUG, LogMessageOwner, fnfe.Message);
            }
            catch (IOException io)
            {
                EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}", io.Message),true);
                EventLog.Log(LogLevel.DEBUG, LogMessageOwner, io.Message);
            }
			catch (Exception ex)
			{
                // The HTTP status is recovered from the exception text. The first matching pattern
                // wins, and anything else leaves the code at 0, as do the file errors caught
                // above.
                if (ex.Message.Contains("(401) Unauthorized"))
                    _httpErrorCode = 401;
                else if (ex.Message.Contains("(500) Internal Server Error"))
                    _httpErrorCode = 500;
                else if (ex.Message.Contains("(403) Forbidden"))
                    _httpErrorCode = 403;
                else if (ex.Message.Contains("(503)"))
                    _httpErrorCode = 503;

                EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}",ex.Message),true);
                EventLog.Log(LogLevel.DEBUG, LogMessageOwner, ex.Message);
            }
            finally
			{
			    // Close can itself throw. It is caught here so the failure is reported instead of
			    // escaping the worker thread.
			    try
			    {
			        if (_connection != null)
			        {
			            if (_connection.Connected)
			                _connection.Close();
			        }
			    }
			    catch (Exception ex2)
			    {
			        EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}", ex2.Message), true);
			        EventLog.Log(LogLevel.DEBUG, LogMessageOwner, ex2.Message);
			    }
			}
		}
		//----------------------------------------
		private bool SendBytesToServer(String filename, long startbyte, long endbyte)
		{
			// Sends bytes from startbyte up to endbyte and succeeds only when the connection
			// reports exactly endbyte - startbyte written. A null buffer from an empty range
			// counts as failure, and endbyte goes along as the full file size.
			long byteswritten=0;
			byte []b=GetBytesToAppend(filename, startbyte, endbyte);
			byteswritten=_connection.Append(filename, b, endbyte);
			if ((b != null) && ((endbyte - startbyte) == byteswritten))
			{
				return true;
			}
			EventLog.Log(LogLevel.DEBUG, LogMessageOwner, "Failed to send all bytes to server");
			return false;
		}
		//----------------------------------------
		private byte[] GetBytesToAppend(String filename, long start, long end)
		{
			byte []res=null;
			// A range of zero or less yields null, which SendBytesToServer treats as a failed
			// send.
			long bytecount=(end - start);
			if (bytecount > 0)
				res=new byte[bytecount];
			else
				return res;
			// FileShare.ReadWrite lets the file be read while another process still has it open
			// for writing.
			using (FileStream f=File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				f.Seek(start, SeekOrigin.Begin);
				// One Read may return fewer bytes than requested. Resize trims the buffer to what
				// was actually read, so no trailing zeros are sent.
				Array.Resize(ref res, f.Read(res, 0, (int)bytecount));
			}
			return res;
		}
		//----------------------------------------
		private void SetTLS(string FileName, long bytecount)
		{
			// Counter files are named after the local file plus .tls and joined to LocalDataPath
			// by plain concatenation, so that path needs a trailing separator. FileMode.Create
			// replaces the previous count with one 8-byte value.
			string tlsfilename = config.LocalDataPath + Path.GetFileName(FileName) + ".tls";
			BinaryWriter b=new BinaryWriter(File.Open(tlsfilename, FileMode.Create, FileAccess.Write));
			b.Write(bytecount);
			b.Flush();
			b.Close();

		}
		//----------------------------------------
		private long GetTLS(string FileName)
		{
			long r=0;
			string tlsfilename = config.LocalDataPath + Path.GetFileName(FileName) + ".tls";
			// A missing counter, or one shorter than 8 bytes, cannot hold a count and is recreated
			// as 0.
			if (File.Exists(tlsfilename) && new FileInfo(tlsfilename).Length >= sizeof(Int64))
			{
				using (BinaryReader b=new BinaryReader(File.Open(tlsfilename, FileMode.Open)))
				{
					r=b.ReadInt64();
				}
			}
			else
			{
				r=CreateTLS(tlsfilename);
			}
			return r;
		}
		//----------------------------------------
		private long CreateTLS(string FileName)
		{
			long start=0;
			// Path.GetFileName drops any directory part. Callers may therefore pass a bare name or
			// a full path, and the file still lands in LocalDataPath.
			string tlsfilename = config.LocalDataPath + Path.GetFileName(FileName);
			BinaryWriter b=new BinaryWriter(File.Open(tlsfilename, FileMode.Create, FileAccess.Write));
			b.Write((Int64)0);
			b.Flush();
			b.Close();
			return start;
		}
	}
}
