/*
 * Uploads each changed file in a local folder to a server, one pass per Run call. Run starts
 * DoUpload on a worker thread, waits for it, and returns an HTTP status code read from an
 * exception message, or 0. DoUpload compares each file's last write time with the ticks stored in
 * its ".tlt" record under LocalDataPath. It sends the whole file through one shared
 * ConnectionManager when the file is newer. Only after a complete send is the record rewritten
 * with that write time, so unchanged files are skipped next pass.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace TallySync {
internal class Uploader{
	Thread _workThread = null;
	private String LogMessageOwner = "Uploader";
	
	SyncStruct config;
	ConnectionManager _connection = null;
	/// <summary>
	/// Set by DoUpload on the worker thread and read by Run after Join; 0 means no recognized HTTP
	/// error.
	/// </summary>
	int _httpErrorCode = 0;
	
	public Uploader(SyncStruct c)
	{
	   config = c; 
	}
	
	public int Run() {
		_httpErrorCode = 0;
		try{
		_workThread = new Thread(new ThreadStart(this.DoUpload));
		_workThread.Name = "Uploader Thread";
		_workThread.Start();
		// Join makes Run synchronous: it returns only once the pass ends or the thread is aborted.
		_workThread.Join();
		} catch (Exception e) {
		   EventLog.Log(LogLevel.DEBUG, LogMessageOwner, e.Message);
		   _workThread.Abort();	   
		}
		return _httpErrorCode;
	}
	
	/// <summary>
	/// Meant to be called from another thread while Run waits in Join; needs Run to have created
	/// the thread first.
	/// </summary>
	public void Kill() {
		_workThread.Abort();
		return;
	}
	
	void DoUpload() {
		IComparer dateSorter = new DateComparer();
		DirectoryInfo d = new DirectoryInfo(config.LocalPath);
        // The ".tlt" records live in LocalDataPath, so if it cannot be created the pass ends
        // before any file is looked at.
        if (!Directory.Exists(config.LocalDataPath)) {
        	EventLog.Log(LogLevel.DEBUG, LogMessageOwner, "Creating Directory: "+config.LocalDataPath);
        	try {
        	    Directory.CreateDirectory(config.LocalDataPath);
        	} catch (Exception ex) {
        		EventLog.Log(LogLevel.ERROR, LogMessageOwner, "Exception: " + ex.Message);
        		return;
        	}
        }
        try {
        FileSystemInfo[] files = d.GetFileSystemInfos();
        Array.Sort( files, dateSorter );
        
        // One connection serves the whole pass; it is opened only when a file needs sending and
        // closed in the finally block.
        _connection = new ConnectionManager(config);
		for (int i = 0; i < files.Length; i++) {
			if ((files[i].Attributes & FileAttributes.Directory) != FileAttributes.Directory) {
				DateTime FileLastModified = new FileInfo(files[i].FullName).LastWriteTimeUtc;
				long FileLen = new FileInfo(files[i].FullName).Length;
				long MyLastModified = GetTLT(files[i].FullName);
				// A recorded time later than the file's means the file went back to an older write
				// time. The record is then reset to DateTime.MinValue ticks, which are 0, so the
				// next check uploads it. For example, a record of 500 ticks and a file at 400
				// gives 0, and 400 > 0 uploads. Equal times skip the file.
				if (FileLastModified.Ticks > MyLastModified) {
			    	EventLog.Log(LogLevel.DEBUG, LogMessageOwner, Path.GetFileName(files[i].FullName));
				}else if (FileLastModified.Ticks < MyLastModified) {
				   EventLog.Log(LogLevel.DEBUG, LogMessageOwner, Path.GetFileName(files[i].FullName) + " is older than the recorded time, resetting TLT file to zero.");
				   EventLog.UpdateStatus(AppEvent.START_SYNC, string.Format(
				      "{0},UPLOAD,{1},{2} is older than recorded time, resetting TLT",
				      DateTime.Now.ToString(), config.Id, Path.GetFileName(files[i].FullName)),true);
				   MyLastModified = CreateTLT(config.LocalDataPath + Path.GetFileName(files[i].FullName) + ".tlt");
				}
				if (FileLastModified.Ticks > MyLastModified) {
					EventLog.Log(LogLevel.DEBUG, config.Id, 
					   string.Format("Uploading {0}",Path.GetFileName(files[i].FullName))
					   );
				
					EventLog.UpdateStatus(AppEvent.START_SYNC, string.Format(
					   "{0},UPLOAD,{1},{2},",
					   DateTime.Now.ToString(), config.Id, Path.GetFileName(files[i].FullName)
					   ), false);

					if (!_connection.Connected) {
						_connection.Open();
					}

					// If Open did not connect, this file is marked failed and the loop goes on,
					// trying Open again for the next changed file.
					if (_connection.Connected) {
						if (SendBytesToServer(files[i].FullName, 0, FileLen)) {
							SetTLT(files[i].FullName, FileLastModified.Ticks);
							EventLog.UpdateStatus(AppEvent.SYNC_SUCCESS, "SUCCESS", true);
							// was successful sending file.
							EventLog.Log(LogLevel.DEBUG, config.Id, 
							   string.Format("Success Uploading {0}",Path.GetFileName(files[i].FullName))
							   );
							EventLog.Log(LogLevel.DEBUG, LogMessageOwner, string.Format("Updated TLT for {0} from {1} to {2}", files[i].FullName, MyLastModified, FileLastModified));
						} else {
							EventLog.UpdateStatus(AppEvent.SYNC_FAIL, "FAIL", true);
							// failed to send your file
							EventLog.Log(LogLevel.DEBUG, config.Id, 
							   string.Format("Error Uploading {0} ",Path.GetFileName(files[i].FullName))
							   );
						}
					} else {
						EventLog.UpdateStatus(AppEvent.SYNC_FAIL, "FAIL", true);
						// failed to connect.
					}
				}
			}
		}
		}     catch (FileNotFoundException fnfex) {
			EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}", fnfex.Message), true);
	     	EventLog.Log(LogLevel.DEBUG, LogMessageOwner, fnfex.Message );
	   	} catch(IOException ioex) {
			EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}", ioex.Message), true);
	     	EventLog.Log(LogLevel.DEBUG, LogMessageOwner, ioex.Message );
	   	} catch (Exception err){
	   	   // Any exception ends the whole pass, not just the current file. Its message text picks
	   	   // the code Run returns, so "(401) Unauthorized" gives 401; other messages leave 0.
	   	   if (err.Message.Contains("(401) Unauthorized")) {
	   	       _httpErrorCode = 401;
	   	   } else if (err.Message.Contains("(500) Internal Server Error")) {
	   	       _httpErrorCode = 500;
	   	   } else if (err.Message.Contains("(403) Forbidden")) {
	   	       _httpErrorCode = 403;
	   	   } else if (err.Message.Contains("(503)")) {
	   	       _httpErrorCode = 503;
	   	   }
			EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}", err.Message), true);
	     	EventLog.Log(LogLevel.DEBUG, LogMessageOwner, err.Message );
	   	} finally {
			try{
    			if (_connection != null) {
    				if(_connection.Connected)_connection.Close();
    			}
			} catch (Exception er){
				EventLog.UpdateStatus(AppEvent.SYNC_FAIL, string.Format("FAIL {0}", er.Message), true);
		     	EventLog.Log(LogLevel.DEBUG, LogMessageOwner, er.Message );
			}	
		}
	}
	
	bool SendBytesToServer(string filename, long startbyte, long endbyte) {
		long actualbytesent = 0;
		Byte[] appendBytes = GetBytesToAppend(filename, startbyte, endbyte);
		
		actualbytesent = _connection.Upload(filename, appendBytes);
		// Success needs data and an Upload count equal to the range length. Sending 0 to 1000 must
		// report 1000. A zero-length file gives null data, so its send returns false and its
		// record is not updated.
		if (appendBytes != null && (endbyte - startbyte) == actualbytesent) {
			// all the bytes we thought we were supposed to send were sent.
			return true; // the file on server should be updated to file on client.
		} else {
			EventLog.Log(LogLevel.DEBUG, LogMessageOwner, "Failed to send all bytes to server");
			return false;
		}
	}
	
	private Byte[] GetBytesToAppend(string filename, long start, long end) {
		Byte[] data = null;
		// A length of zero or less returns null without opening the file; FileShare.ReadWrite lets
		// other writers keep the file open.
		long length = end - start;
		if (length > 0)
			data = new Byte[length];
		else
			return data;
		using (FileStream stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
			stream.Seek(start, SeekOrigin.Begin);
			// A file that shrank since its length was taken yields fewer bytes, so the send fails.
			Array.Resize(ref data, stream.Read(data, 0, (int)length));
		}
		return data;
	}
	
	private void SetTLT(String FileName, long ticks) {
		// The path is plain concatenation, so LocalDataPath must end with a separator for the
		// record to land inside it; FileMode.Create replaces any earlier 8-byte record.
		string tltfile = config.LocalDataPath + Path.GetFileName(FileName) + ".tlt";
		BinaryWriter  tlt = new BinaryWriter(File.Open(tltfile, FileMode.Create, FileAccess.Write));
		tlt.Write(ticks);
		tlt.Flush();
		tlt.Close();
		return;
	}
	
	private long GetTLT(String FileName) {
		long ticks = 0;
		string tltfile = config.LocalDataPath + Path.GetFileName(FileName) + ".tlt";
		// A record cut short, for example by an interrupted write, is made again like a missing one.
		if (File.Exists(tltfile) && new FileInfo(tltfile).Length >= sizeof(long)) {
			using (BinaryReader tlt = new BinaryReader(File.Open(tltfile, FileMode.Open))) {
				ticks = tlt.ReadInt64();
			}
		} else {
			ticks = CreateTLT(tltfile);
		}
		return ticks;
	}
	
	/// <summary>
	/// Only the file name of the argument is kept and re-rooted in LocalDataPath, so both callers'
	/// full ".tlt" paths map to the same record.
	/// </summary>
	private long CreateTLT(String FileName) {
		string tltfile = config.LocalDataPath + Path.GetFileName(FileName);
		long ticks = DateTime.MinValue.Ticks;
		BinaryWriter tlt = new BinaryWriter(File.Open(tltfile, FileMode.Create, FileAccess.Write));
		tlt.Write(ticks);
		tlt.Flush();
		tlt.Close();
		return ticks;
	}
}
}
