/*
 * Collects log entries in memory, in a rolling file and through a caller callback. Every entry
 * goes through QLogger.InsertLogEntry, which under one lock calls the callback, appends the entry
 * to the full list and, if it passes the display filter, to the filtered queue, then writes it to
 * the current file and rolls the file over when it grows too large. Readers either dequeue from
 * the filtered queue (NextMessage, GetLogEntriesAsStrings, the console thread) or scan the full
 * list newest first. CrossDomainLogger lets another application domain forward entries to a
 * QLogger that was set on it beforehand.
 */
using System;
using System.Collections.Generic;
using Zenlefen.Utilities;
using System.IO;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;


namespace Zenlefen.Logger {
//**************************************************************************************
//* This class needs to be serialized from a client, and then remoted (MarshalByRef)
//*
	[Serializable]
	public class CrossDomainLogger: MarshalByRefObject {

		/// <summary>
		/// Lease time in seconds handed to RemotingLeaseSponsor when the lease is first set up.
		/// </summary>
		public const int SECONDS_FOR_KEEP_ALIVE = 60;

		// This routine is called by the user to set the base logger
		public void SetLogger(QLogger logger) {
			// Must be called before LogCallbackForDLLs, which forwards straight to this logger.
			BaseLogger = logger;
		}

		// This routine is called by the adaptor to the callback, we have to make sure it does not expire
		public void LogCallbackForDLLs(QLogEntry entry) {
			// Goes through InsertLogEntry, so the same filtering, callback, list and file rules
			// apply as for local calls.
			BaseLogger.InsertLogEntry(entry);
		}
		
		
		QLogger BaseLogger;


		// Code to keep the remote object alive
		//
		public override object InitializeLifetimeService() {

			ILease lease = (ILease)base.InitializeLifetimeService();
			// Only a lease still in its Initial state gets a sponsor; on any later call the lease
			// is returned unchanged and LeaseSponsor keeps its earlier value.
			if (lease.CurrentState == LeaseState.Initial) {
				LeaseSponsor = RemotingLeaseSponsor.InitializeLifetimeService(ref lease, SECONDS_FOR_KEEP_ALIVE);
			}
			return lease;
		}


		/// <summary>
		/// Assigned only in InitializeLifetimeService; MarkForDisposal reaches the sponsor through
		/// this field.
		/// </summary>
		RemotingLeaseSponsor LeaseSponsor;
		public void MarkForDisposal() {
			LeaseSponsor.MarkForDisposal();
		}

	}


//**************************************************************************************
//* QLogger Class
//*
	/// <summary>
	/// A logger, with callback, file, and persistant list filter options
	/// </summary>
	public class QLogger {



		/// <summary>
		/// All thresholds start at L0_DEBUG, and an entry passes a threshold when its level is at
		/// or above it.
		/// </summary>
		public LOG_LEVEL _FilterLevelFile = LOG_LEVEL.L0_DEBUG;
		public LOG_LEVEL _FilterLevelDisplay = LOG_LEVEL.L0_DEBUG;
		public LOG_LEVEL _FilterLevelStorage = LOG_LEVEL.L0_DEBUG;

		/// <summary>
		/// Null means no module or text filter; the property setters turn an empty string into
		/// null.
		/// </summary>
		public  string _FilterModule = null;
		public  string _FilterText   = null;

		// Filter Methods
		public void SetMaxFileSize(int maxSize) { MaxFileSize = maxSize; }
		public LOG_LEVEL FilterLevelStorage {
			get { return _FilterLevelStorage; }
			set { _FilterLevelStorage = value; }
		}
		
		public LOG_LEVEL FilterLevelFile {
			get { return _FilterLevelFile; }
			set { _FilterLevelFile = value; }
		}

		public LOG_LEVEL FilterLevelDisplay {
			get { return _FilterLevelDisplay; }
			// Changing the display level rebuilds the filtered queue from the full list, so
			// entries already dequeued can appear again; the file and storage setters do no such
			// rebuild.
			set { if (_FilterLevelDisplay != value) {
					   _FilterLevelDisplay = value;
					   ReloadFilteredQueue();
				  }
			}
		}
  		public string FilterModule {
			get { return _FilterModule; }
			set {
				if (_FilterModule != value) {
					_FilterModule = value;
					if (value == "") _FilterModule = null;
					ReloadFilteredQueue();
				}
			}
		}
		public string FilterText {
			get { return _FilterText; }
			set {
				if (_FilterText != value) {
					_FilterText = value;
					if (value == "") _FilterText = null;
					ReloadFilteredQueue();
				}
			}
		}
		/// <summary>
		/// Module and text filters are case-sensitive substring matches and are skipped when null.
		/// </summary>
		private bool EntryPassesFilter(QLogEntry qe) {

			if (qe.Level < _FilterLevelDisplay) return false;
			if (_FilterModule != null && !qe.Module.Contains(_FilterModule)) return false;
			if (_FilterText != null && !qe.Message.Contains(_FilterText)) return false;

			return true;
		}
		
		
		/// <summary>
		/// Rebuilds the filtered queue from scratch under the lock, keeping the full list's order.
		/// </summary>
		private void ReloadFilteredQueue() {
			lock(ThreadSafeObject) {
				LogQueueFiltered.Clear();
				foreach(QLogEntry qe in LogListAll) {
					if (EntryPassesFilter(qe)) LogQueueFiltered.Enqueue(qe);
				}
			}
		}
		
		
		/// <summary>
		/// Walks the listed files from the end, adding up their sizes; the first index where the
		/// total passes maxSize, and every file before it, are deleted. Example: sizes [5,4,3] with
		/// maxSize 6 give totals 3 then 7 at index 1, so files 0 and 1 go and only file 2 remains.
		/// </summary>
		public static void TrimLogDirectoryToMaxSize(string filePath, long maxSize) {
			
			List<FileInfo> existingFiles = SyroRia.GetDirectoryInWriteDateOrder(filePath, "2*.*");
			long total = 0;
			int id = -1;
			for(int i = existingFiles.Count-1; i >= 0; i--) {
				total+=existingFiles[i].Length;
				if (total > maxSize) {
					id = i;
					break;
				}
			}
			// id stays -1 when the total never exceeds maxSize, so nothing is deleted.
			for(int i = 0; i <= id; i++) {
				existingFiles[i].Delete();
			}
			
			// Then clear out the exception directory if we need to
			//
			existingFiles = SyroRia.GetDirectoryInWriteDateOrder(filePath, EXCEPTION_FILENAME);
			if (existingFiles.Count == 1) {
				// An exceptions file over 1,000,000 bytes is rewritten to hold only its last
				// DEFAULT_MAX_QUEUE_LENGTH (100,000) bytes.
				if (existingFiles[0].Length > (1000*1000)) {
					byte[] data = SyroRia.ReadFileBytes(Path.Combine(filePath, EXCEPTION_FILENAME));
					byte[] newData = new byte[DEFAULT_MAX_QUEUE_LENGTH];
					Array.Copy(data, data.Length - DEFAULT_MAX_QUEUE_LENGTH, newData, 0, DEFAULT_MAX_QUEUE_LENGTH);
					SyroRia.WriteBytesToFile(Path.Combine(filePath, EXCEPTION_FILENAME), newData);
				}
			}
		}
		public static string GetNewestLogFile(string filePath) {
			
			// Uses the same "2*.*" pattern as TrimLogDirectoryToMaxSize, which fits the year
			// digits at the start of names made by SetLoggerFilename.
			return SyroRia.GetNewestFile(filePath, "2*.*");
		}
		
		/// <summary>
		/// Lines that fail to parse as an entry count as continuation lines. They are joined with
		/// newlines and appended to the preceding entry when the next entry or the end of the file
		/// is reached.
		/// </summary>
		public static QLogger NewReadOnlyListLoggerFromFile(string filePath) {
			QLogger newLogger = new QLogger(true, null, null);
			string[] entries = System.IO.File.ReadAllLines(filePath);
			QLogEntry lastEntry = new QLogEntry();

			string messageSoFar = "";
			foreach(string log in entries) {
				try {
					QLogEntry newQE =  new QLogEntry(log);
					// Before any entry exists the pending lines are kept, so unparsed lines ahead
					// of the first entry end up appended to that first entry.
					if (messageSoFar != "" && newLogger.LogListAll.Count > 0) {
						lastEntry.Message += messageSoFar;
						newLogger.LogListAll.RemoveAt(newLogger.LogListAll.Count-1);
						newLogger.LogListAll.Add(lastEntry);
						messageSoFar = "";
					}
					lastEntry = newQE;
					newLogger.LogListAll.Add(newQE);
				} catch {
					messageSoFar += System.Environment.NewLine + log;
				}
			}
			// Flushes continuation lines that follow the last parsed entry.
			if (messageSoFar != "" && newLogger.LogListAll.Count > 0) {
				lastEntry.Message += messageSoFar;
				newLogger.LogListAll[newLogger.LogListAll.Count-1] = lastEntry;
			}
			
			return newLogger;
		
		}
		
		// --------------------
		// Setup and Reset
		//
		// Constructor defines the log level for the file, and for the queue
		//
		private int MaxQueueLength = DEFAULT_MAX_QUEUE_LENGTH;
		/// <summary>
		/// 10 MiB, that is 10,485,760 bytes, checked only on every 1024th file write in
		/// InsertLogEntry.
		/// </summary>
		private int MaxFileSize = 1024*1024*10;
		/// <summary>
		/// Serves as the default list and queue cap, and also as the byte count kept when the
		/// exceptions file is trimmed.
		/// </summary>
		public  const int DEFAULT_MAX_QUEUE_LENGTH = 100000;
		private const string EXCEPTION_FILENAME = "Exceptions.log";
		
		string LogFilename;
		string ExceptionFilename;

		// Client data
		public String VersionString = "";

		private void SetLoggerFilename(string filePath) {
			// The "u" format starts with the year; the replacements turn separators into
			// underscores so the stamp can serve as a filename.
			string now = DateTime.Now.ToString("u");
			now = now.Replace('-', '_');  // U.S. 2001-08-16 00:13:35Z
			now = now.Replace('/', '_');  // U.S. 08/16/2001 00:13:35Z
			now = now.Replace(':', '_');
			now = now.Replace(' ', '_');  // U.S. 08/16/2001 00:13:35Z
			LogFilename = filePath + "\\" + now + ".log";
		}

		/// <summary>
		/// useList creates the list and the filtered queue, which otherwise stay null. A non-null
		/// filePath enables file output: it fixes the first log filename and the exceptions path
		/// and creates the directory.
		/// </summary>
		public QLogger(bool useList, string filePath, NewMessageCallback callback) {
			
			ThreadSafeObject = new object();
			if (useList) {
				LogListAll   = new List<QLogEntry>(DEFAULT_MAX_QUEUE_LENGTH);
				LogQueueFiltered = new Queue<QLogEntry>(DEFAULT_MAX_QUEUE_LENGTH);
			}
			UseFile = (filePath != null);
			UseList = useList;

			MessageCallback = callback;
			
			if (UseFile) {
				SetLoggerFilename(filePath);
				ExceptionFilename = filePath + "\\" + EXCEPTION_FILENAME;
				SyroRia.CreateDirectoryIfDoesntExist(filePath);
			}
		}
		/// <summary>
		/// Discards every stored entry by replacing both collections; it does nothing for a logger
		/// without a list.
		/// </summary>
		public void ResetToSmallerLogs(int maxLogs) {
			if (UseList) {
				lock(ThreadSafeObject) {
					MaxQueueLength = maxLogs;
					LogListAll     = new List<QLogEntry>(MaxQueueLength);
					LogQueueFiltered   = new Queue<QLogEntry>(MaxQueueLength);
				}
			}
		}
		public void Clear() {
			lock(ThreadSafeObject) {
				LogListAll.Clear();
				LogQueueFiltered.Clear();
			}
		}
		// Dequeue the next message
		//
		public int MessageCount {
			// Read without the lock, so the count can change before NextMessage runs.
			get { return LogQueueFiltered.Count; }
		}
		public QLogEntry NextMessage {
			get {
				QLogEntry qe;
				lock(ThreadSafeObject) {
					// Queue.Dequeue throws InvalidOperationException on an empty queue;
					// GetLogEntriesAsStrings reads MessageCount first for this reason.
					qe = LogQueueFiltered.Dequeue();
				}
				return qe;
			}
		}
		// Get a list of filtered data
		//
		public List<QLogEntry> GetLogEntriesFiltered(int maxEntries, LOG_LEVEL minimumLevel, string filterModule) {
			List<QLogEntry> qList = new List<QLogEntry>();
			int storageSize, i;
			QLogEntry qe;
			lock(ThreadSafeObject) {
				storageSize = LogListAll.Count;
				// Walks from the newest end, so results come newest first, and display filters are
				// ignored. A maxEntries of zero or less never equals the count, so every matching
				// entry is returned.
				for(i=storageSize-1; i >= 0; i--) {
					qe = LogListAll[i];
					if (qe.Level >= minimumLevel && (filterModule == null || qe.Module.Contains(filterModule))) {
						qList.Add(qe);
						if (qList.Count == maxEntries) break;
					}
				}
			}
			return qList;
		}
		public List<string> GetLogEntriesAsStrings() {
			lock(ThreadSafeObject) {
				// The lock is reentrant, so NextMessage can take it again inside the loop, and
				// other readers can't shrink the queue below max meanwhile.
				int max = MessageCount;
				List<string> ListS = new List<string>(max + 200);
				while(max-- > 0) {
					string s = NextMessage.ToString();
					// Multi-line entries are split on '\n' into separate strings; any '\r' stays
					// at the end of each piece.
					if (s.Contains("\n")) {
						string[] lines = s.Split('\n');
						ListS.AddRange(lines);
					} else {
						ListS.Add(s);
					}
				}
				return ListS;
			}
		}



		// Store the data as passed in
		//
		public void Log(string module, string message, LOG_LEVEL level) {
		
			InsertLogEntry(new QLogEntry(message, level, module));
		}

		private void AppendToLogFile(string msg) {
			IOException ior = null;
			// Retries on IOException with sleeps of 100, 300, ... 3900 ms, about 40 seconds in
			// all.
			for(int i = 0; i < 20; i++) {
				try {
					File.AppendAllText(LogFilename, msg);
				} catch (IOException ex) {
					ior = ex;
					Thread.Sleep(100 + (i * 200));
					continue;
				}
				return;
			}
			// Reached after 20 failures and carries the last IOException as the inner exception;
			// other exception types propagate at once.
			throw new IOException("Exceeded retry count of 20 in writing to log file", ior);
		}
		
		// Internal worker to swap clients and add the log
		public void InsertLogEntry(QLogEntry qe) {
			
			// Entries with a null message are dropped before any output.
			if (qe.Message == null) return;
			// The callback runs inside the lock on the calling thread.
			lock(ThreadSafeObject) {
				// Send it to the client callback function if available
				// Only store in list if it's at the right level
				//
				if (MessageCallback != null) MessageCallback(qe);
				
				if (UseList) {
					LogListAll.Add(qe);
					// Trimming happens after the add, so the list holds at most MaxQueueLength-1
					// entries: with a cap of 3, the third add makes the count 3 and removes the
					// oldest.
					if (LogListAll.Count >= MaxQueueLength) LogListAll.RemoveAt(0);
					
					if (EntryPassesFilter(qe)) LogQueueFiltered.Enqueue(qe);
					if (LogQueueFiltered.Count >= MaxQueueLength) LogQueueFiltered.Dequeue();
				}
				
				// Now dump it into the log file if it's at the right level
				//
				if (UseFile && qe.Level >= _FilterLevelFile) {
					AppendToLogFile(qe.ToString()+ Environment.NewLine);
					// Counts writes, not bytes, so a file can grow past MaxFileSize by up to 1023
					// entries before it rolls over.
					if (++CounterForCheckFileSize == 1024) {
						CounterForCheckFileSize = 0;
						FileInfo fileInfo = new FileInfo(LogFilename);
						if (fileInfo.Length > MaxFileSize) {
							// The new name comes from the current time in the same directory; the
							// old file is left as it is, and the notice becomes the first line of
							// the new file.
							SetLoggerFilename(System.IO.Path.GetDirectoryName(LogFilename));
							AppendToLogFile("Restart log file due to size constraints" + Environment.NewLine);
						}
					}
				}
			}
		}
		private int CounterForCheckFileSize = 0;
		// Shortcuts
		//
		public void LogDebug0(string module, string message)  { Log(module, message, LOG_LEVEL.L0_DEBUG); }
		public void LogDebug1(string module, string message)  { Log(module, message, LOG_LEVEL.L1_DEBUG); }
		public void LogInfo(string module, string message)    { Log(module, message, LOG_LEVEL.L2_INFO); }
		public void LogWarning(string module, string message) { Log(module, message, LOG_LEVEL.L3_WARN); }
		public void LogError(string module, string message)   { Log(module, message, LOG_LEVEL.L4_ERROR); }

		// Wrapper for code catches
		//
		public void LogException(string module, string prefix, System.Exception ex) {
			
			// Creates a double-threaded message
			string exMsg = "Exception @ " + prefix + Environment.NewLine + ex.ToString();
			// Goes through InsertLogEntry, so the exception also reaches the callback, the list
			// and the main file, subject to their filters.
			LogError(module, exMsg);
			
			// Add a detailed message to the specific exceptions log
			// if we have a filename
			//
			if  (ExceptionFilename != null) {
				exMsg =  "*******************"  + Environment.NewLine +
						 "Version: " + VersionString  + Environment.NewLine +
						 System.DateTime.Now.ToString() + Environment.NewLine +
						 exMsg + Environment.NewLine;
				// ExceptionFilename is set only when a file path was given; this write has no
				// retry loop.
				File.AppendAllText(ExceptionFilename, exMsg);
			}
		}



		// Hooks to get data
		//

		public delegate void NewMessageCallback(QLogEntry entry);
		NewMessageCallback MessageCallback;

		// Main storage area
		//
		bool UseFile;
		bool UseList;
		List<QLogEntry> LogListAll;
		Queue<QLogEntry> LogQueueFiltered;
		/// <summary>
		/// Guards the list, the queue, the file name and the size counter.
		/// </summary>
		object ThreadSafeObject;
		
		
		public void LaunchConsoleConsumerThread() {

			ThreadStart ts = new ThreadStart(ConsoleConsumerThread);
			Thread t = new Thread(ts);
			// As a background thread it does not keep the process alive.
			t.IsBackground = true;
			t.Start();
		}
		/// <summary>
		/// Drains the filtered queue every 50 ms without end; printed entries are dequeued, so
		/// other NextMessage callers won't get them.
		/// </summary>
		private void ConsoleConsumerThread() {
			while(true) {
				List<string> msgs = GetLogEntriesAsStrings();
				foreach(string s in msgs) {
					Console.WriteLine(s);
				}
				Thread.Sleep(50);
			}
		}
		
		
	} // class QLogger
	
} // namespace
