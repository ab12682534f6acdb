/*
 * Groups general helpers for a service process. A thread wrapper records each thread's native ID,
 * its CPU time and any exception that escapes, and static helpers manage a locked list of such
 * threads and stop them together by signalling a shared ManualResetEvent that the threads' own
 * code must watch. Two monitors sample a value and count how many readings in a row fall out of
 * range. An IPv4 table maps ranges to country and continent: it is filled by InitDB, searched by
 * binary search, and stored in a binary layout through SyroRia's file helpers. The rest condenses
 * integers into ranges, edits appSettings in XML config files and handles common file tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;
using System.Xml;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Zenlefen.Utilities
{
    /// <summary>
    /// Wraps a Thread so the caller's code starts through PreStartThreadCode, which records the
    /// native thread ID, links the matching ProcessThread for CPU accounting and, when asked,
    /// stores an escaping exception instead of letting it end the thread uncaught.
    /// </summary>
    public class QTimedThread
    {
        private Thread _Thread = null;
        /// <summary>
        /// Set on the new thread once its native ID is found among the process's threads; while
        /// null, TotalCPUUsageTime reports zero.
        /// </summary>
        private ProcessThread _ProcessThread = null;
        /// <summary>
        /// Baseline for GetCPUTimeSinceLastCall, first taken just before the start code runs, so
        /// the first call measures from that point.
        /// </summary>
        private TimeSpan _LastCPUUsage;
        private QTimedThreadStart _RealThreadStartCode = null;
        private int _OurID;
        private Exception _ThreadException = null;
        private bool _CatchAllExceptions = false;
        /// <summary>
        /// Global switch: while true, no exception is captured, even for threads created with
        /// capture on, so exceptions surface where they happen.
        /// </summary>
        public static bool DebugModeThrowAllExceptions = false;


        /// <summary>
        /// Returns the native OS thread ID, which is what ProcessThread.Id holds; the managed
        /// thread ID would not match it.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern UInt32 GetCurrentThreadId();

        #region Public Static Interface

        /// <summary>
        /// The steps run in a fixed order: create, configure, add to the list under the list's
        /// lock, then start. A caller scanning the list therefore never misses a thread that is
        /// already running.
        /// </summary>
        public static QTimedThread CreateAndStartThread(QTimedThreadStart threadStart, bool background, ThreadPriority priority, List<QTimedThread> threadList, bool captureAllExceptions)
        {
            QTimedThread t = new QTimedThread(threadStart, captureAllExceptions);
            t.IsBackground = background;
            t.Priority = priority;

            if (threadList != null)
            {
                lock (threadList)
                {
                    threadList.Add(t);
                }
            }

            t.Start();

            return t;
        }

        /// <summary>
        /// Removes only the first entry whose native ID matches and does nothing when none matches;
        /// the thread itself is not stopped. The ID to pass is the one the start code receives.
        /// </summary>
        public static void EndThreadInList(int endingThreadID, List<QTimedThread> threadList)
        {
            lock (threadList)
            {
                for (int i = 0; i < threadList.Count; i++)
                {
                    if (threadList[i].ThreadID == endingThreadID)
                    {
                        threadList.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Signals dieEvent, then polls every 10 ms until no thread in the list is ActivelyRunning
        /// or timeoutSeconds pass. On a clean exit it nulls the caller's reference and returns
        /// true. Otherwise it aborts the threads still running, waits 100 ms, nulls the reference
        /// and returns false. Example: timeoutSeconds 5 allows about 500 polls before the aborts
        /// start.
        /// </summary>
        public static bool StopAllThreadsInList(ref List<QTimedThread> threadList, System.Threading.ManualResetEvent dieEvent, int timeoutSeconds)
        {
            dieEvent.Set();

            DateTime tMustExitBefore = DateTime.Now.AddSeconds(timeoutSeconds);

            while (DateTime.Now < tMustExitBefore)
            {
                int runningThreads = 0;

                // The count is taken under the list lock because other threads may add or remove
                // entries while it runs.
                lock (threadList)
                {
                    foreach (QTimedThread testThread in threadList)
                        if (testThread.ActivelyRunning)
                            runningThreads++;
                }

                if (0 == runningThreads)
                {
                    threadList = null;
                    return true;
                }

                Thread.Sleep(10);
            }

            lock (threadList)
            {
                if (threadList.Count == 1 && threadList[0].DiedWithException)
                    return true;

                foreach (QTimedThread testThread in threadList)
                {
                    // Aborting is the last resort, for threads that did not react to dieEvent
                    // before the deadline.
                    if (testThread.ActivelyRunning)
                        testThread.Thread.Abort();
                }
            }
            Thread.Sleep(100);

            threadList = null;
            return false;
        }

        /// <summary>
        /// Reports the first thread, in list order, whose start code threw and had the exception
        /// captured. lastException stays null when none did.
        /// </summary>
        public static bool AnyThreadHasDiedWithException(List<QTimedThread> threadList, out Exception lastException)
        {
            lastException = null;
            lock (threadList)
            {
                foreach (QTimedThread testThread in threadList)
                {
                    if (testThread.DiedWithException)
                    {
                        lastException = testThread.LastException;
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region Public Interface

        public Thread Thread
        {
            get { return _Thread; }
        }

        /// <summary>
        /// Forwarded to the underlying Thread. Set this before Start, as CreateAndStartThread does.
        /// </summary>
        public bool IsBackground
        {
            get { return _Thread.IsBackground; }
            set { _Thread.IsBackground = value; }
        }

        public ThreadPriority Priority
        {
            get { return _Thread.Priority; }
            set { _Thread.Priority = value; }
        }

        /// <summary>
        /// Only builds the Thread; nothing runs until Start. The entry point is PreStartThreadCode,
        /// not ts, so the ID lookup and the exception capture wrap the caller's code.
        /// </summary>
        public QTimedThread(QTimedThreadStart ts, bool captureAllExceptions)
        {
            _Thread = new Thread(PreStartThreadCode);
            _CatchAllExceptions = captureAllExceptions;
            _ThreadException = null;
            _RealThreadStartCode = ts;
        }

        /// <summary>
        /// Native OS thread ID, assigned on the new thread as it begins; it reads zero before then.
        /// </summary>
        public int ThreadID
        {
            get { return _OurID; }
        }

        public bool DiedWithException
        {
            get { return _ThreadException != null; }
        }

        public Exception LastException
        {
            get { return _ThreadException; }
        }

        /// <summary>
        /// True unless the thread is stopped or aborted, or has captured an exception. So a thread
        /// not yet started also counts as running, and a thread that caught its exception counts as
        /// finished even in the instant before it actually ends.
        /// </summary>
        public bool ActivelyRunning
        {
            get { return ((Thread.ThreadState & System.Threading.ThreadState.Aborted) == 0 && (Thread.ThreadState & System.Threading.ThreadState.Stopped) == 0 && !DiedWithException); }
        }

        #endregion


        public void Start()
        {
            _Thread.Start();
        }                

        /// <summary>
        /// Runs on the new thread. The snapshot of process threads is taken while this thread
        /// already exists, and the loop finds this thread's entry by native ID to cache it and its
        /// CPU time. The caller's start code runs inside that match and receives the native ID.
        /// When no entry matches, an exception is thrown and the start code never runs.
        /// </summary>
        private void PreStartThreadCode()
        {
            ProcessThreadCollection processThreads = Process.GetCurrentProcess().Threads;
            // Cast to int so it compares directly with ProcessThread.Id.
            _OurID = (int)GetCurrentThreadId();
            foreach (ProcessThread thread in processThreads)
            {
                if (thread.Id == _OurID)
                {
                    _ProcessThread = thread;
                    _LastCPUUsage = _ProcessThread.TotalProcessorTime;

                    // -----------------------------
                    // Put whatever we were doing inside a throw/catch to trap when the thread dies
                    // -----------------------------
                    if (_CatchAllExceptions && !DebugModeThrowAllExceptions)
                    {
                        // Capture applies only when it was requested at construction and the
                        // global debug switch is off; otherwise the exception escapes and ends the
                        // thread uncaught.
                        try
                        {
                            _RealThreadStartCode(_OurID);
                        }
                        catch (Exception err)
                        {
                            // Storing the exception makes DiedWithException true, which
                            // ActivelyRunning and AnyThreadHasDiedWithException read from other
                            // threads.
                            _ThreadException = err;
                            // The static switch is read again here, so if it was turned on while
                            // the start code ran, the exception is rethrown after being stored.
                            if (DebugModeThrowAllExceptions)
                                throw;
                        }
                    }
                    else
                    {
                        _RealThreadStartCode(_OurID);
                    }

                    // Returns once the matching entry is handled, so the error below is reached
                    // only when no entry matched.
                    return;
                }
            }

            throw new Exception("Could not find existing thread - internal error");
        }

        
        // TotalCPUUsageTime returns how much CPU time (in timespan) that this thread
        // has used, or zero when the matching process thread was not found
        private TimeSpan TotalCPUUsageTime
        {
            get 
            {
                if (_ProcessThread == null)
                    return TimeSpan.Zero;
                else
                    return _ProcessThread.TotalProcessorTime;
            }
        }

        // This function will return the CPU time this thread used since the last
        // time you called it (or since the thread started, on the first call)
        public TimeSpan GetCPUTimeSinceLastCall()
        {
            // Example: totals of 1.5 s against a baseline of 1.2 s returns 0.3 s and moves the
            // baseline to 1.5 s, so successive calls split the thread's CPU time without overlap.
            TimeSpan totals = TotalCPUUsageTime;
            TimeSpan retme  = totals - _LastCPUUsage;
            _LastCPUUsage = totals;
            return retme;
        }

    }

    // ============================
    // = RemotingLeaseSponsor     =
    // ============================
    //
    // This is an object that governs how long a server
    // object remains in existence: while it is kept alive it renews
    // the lease for the given number of seconds, after
    // MarkForDisposal() it lets the lease expire.

    public class RemotingLeaseSponsor : MarshalByRefObject, System.Runtime.Remoting.Lifetime.ISponsor
    {
        /// <summary>
        /// Read by Renewal each time the lease manager asks whether to extend the lease; cleared
        /// only by MarkForDisposal.
        /// </summary>
        private bool KeepAlive;
        private int TimeoutSeconds;

        public RemotingLeaseSponsor(int timeoutSeconds)
        {
            KeepAlive = true;
            TimeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// Returning the timeout extends the lease by that many seconds. Returning TimeSpan.Zero
        /// declines renewal, so the object can be released once its lease runs out.
        /// </summary>
        public System.TimeSpan Renewal(System.Runtime.Remoting.Lifetime.ILease lease)
        {
            if (KeepAlive)
                return TimeSpan.FromSeconds(TimeoutSeconds);
            else
                return TimeSpan.Zero;
        }

        public void MarkForDisposal()
        {
            this.KeepAlive = false;
        }

        /// <summary>
        /// Lease properties can only be changed while the lease is still Initial, hence the check.
        /// Sets both the initial lease time and the renewal on each call to timeoutSeconds and
        /// registers a new sponsor, which the caller keeps so it can call MarkForDisposal later.
        /// </summary>
        public static RemotingLeaseSponsor InitializeLifetimeService(ref System.Runtime.Remoting.Lifetime.ILease lease, int timeoutSeconds)
        {
            if (lease.CurrentState != System.Runtime.Remoting.Lifetime.LeaseState.Initial)
                throw new InvalidOperationException("Lease is not initial");

            RemotingLeaseSponsor retme = new RemotingLeaseSponsor(timeoutSeconds);

            lease.InitialLeaseTime = TimeSpan.FromSeconds(timeoutSeconds);
            lease.RenewOnCallTime = TimeSpan.FromSeconds(timeoutSeconds);
            lease.Register(retme);           

            return retme;
        }
    
    }

    // ===============================
    // = ZenlefenVirtualMemoryMonitor   =
    // ===============================
    // 
    // Watches the virtual memory size of the current process
    // and checks it against configurable limits
    public class ZenlefenVirtualMemoryMonitor
    {
        /// <summary>
        /// Last sampled virtual memory size in bytes, held as a float; CachedValue reads it without
        /// taking a new sample.
        /// </summary>
        float _CachedValue = 0.0f;
        public ZenlefenVirtualMemoryMonitor()
        {
        }

        /// <summary>
        /// Each read queries the current process again and updates the cache.
        /// </summary>
        public float NewValue
        {
            get
            {
                _CachedValue = Process.GetCurrentProcess().VirtualMemorySize64;
                return _CachedValue;
            }
        }
        public float CachedValue
        {
            get { return _CachedValue; }
        }

        // Check new value against limits, and returns bool indicating still within limits
        int ConsecutiveOutOfLimits = 0;
        int MaxConsecutiveOutOfLimitsBeforeError = 0;
        bool HasLimits = false;
        float MaxLimit = 0;
        float MinLimit = 0;

        /// <summary>
        /// Each read takes a fresh sample once limits are set. Both bounds are inclusive: a reading
        /// in range resets the run counter, and a reading out of range adds one to it.
        /// </summary>
        public bool WithinLimits
        {
            get
            {
                if (!HasLimits)
                    return true;

                float newValue = NewValue;
                if (newValue >= MinLimit && newValue <= MaxLimit)
                {
                    ConsecutiveOutOfLimits = 0;
                    return true;
                }
                else
                {
                    ConsecutiveOutOfLimits += 1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Takes no new sample; it only compares the counter left by earlier WithinLimits reads.
        /// Example: with a threshold of 3, three out-of-range reads in a row make it true, and one
        /// in-range read makes it false again.
        /// </summary>
        public bool InError
        {
            get
            {
                return (HasLimits && ConsecutiveOutOfLimits >= MaxConsecutiveOutOfLimitsBeforeError);
            }
        }


        /// <summary>
        /// Sets the limits and the amount of time we wait before deciding
        /// that the value has gotten stuck in an error
        /// 
        /// After initialize, WithinLimits will return true until the counter is out of limits
        /// </summary>
        /// <param name="maxValue">Highest value still within limits</param>
        /// <param name="minValue">Lowest value still within limits</param>
        /// <param name="maxConsecutiveOutOfLimitsBeforeError">Number of consecutive out-of-limit checks that count as an error</param>
        public void SetLimits(float maxValue, float minValue, int maxConsecutiveOutOfLimitsBeforeError)
        {
            // Note the parameter order: the maximum comes first, then the minimum. Resetting the
            // counter keeps an earlier run from carrying over to the new limits.
            MaxLimit = maxValue;
            MinLimit = minValue;
            ConsecutiveOutOfLimits = 0;
            HasLimits = true;
            MaxConsecutiveOutOfLimitsBeforeError = maxConsecutiveOutOfLimitsBeforeError;
        }
    }

    
    // ============================
    // = IPRangeLocation          =
    // ============================
    //
    // Converts an IP address into a country + continent
    [Serializable]
    public class IPRangeLocation
    {
        /// <summary>
        /// Inclusive bounds of an IPv4 range, held as numbers with the first octet in the highest
        /// byte, as LookupCountryAndContinentFromIP builds them.
        /// </summary>
        public uint Start, End;
        public string Country;
        public string Continent;
        public IPRangeLocation(uint s, uint e, string country, string continent)
        {
            Start = s;
            End = e;
            Continent = continent;
            Country = country;
        }

        public IPRangeLocation()
        {
        }

        /// <summary>
        /// Example: Start 0x0A000000 gives the bytes 00 00 00 0A on a little-endian machine.
        /// Reversing them puts 0A first, so IPAddress prints 10.0.0.0.
        /// </summary>
        public override string ToString()
        {
            string results = "";

            byte[] tmp = BitConverter.GetBytes(this.Start);
            Array.Reverse(tmp);
            IPAddress ip = new IPAddress(tmp);
            results += "(" + ip.ToString() + " - ";

            tmp = BitConverter.GetBytes(this.End);
            Array.Reverse(tmp);
            ip = new IPAddress(tmp);
            results += ip.ToString() + ") " + this.Continent + ":" + this.Country;

            return results;
        }

        /// <summary>
        /// Shared by all lookups and replaced whole by InitDB. The binary search only works if the
        /// ranges are sorted by Start and do not overlap.
        /// </summary>
        static IPRangeLocation[] MasterList = null;

        /// <summary>
        /// Initializes the database from the collection object.
        /// </summary>
        public static void InitDB(List<IPRangeLocation> data)
        {
            // Copies the list into an array, so later changes to data do not affect lookups.
            MasterList = data.ToArray();
        }
        /// <summary>
        /// Loads a file in the layout SerializeToFile writes.
        /// </summary>
        public static void InitDB(string filename)
        {
            MasterList = DeserializeFromBytes(filename);
        }

        /// <summary>
        /// Layout: a 4-byte record count, then 12 bytes per range: Start, End, two country
        /// characters and two continent characters, each cut to one byte. Example: 3 ranges take 4
        /// + 36 = 40 bytes. Country and Continent need at least two characters each; any further
        /// characters are dropped.
        /// </summary>
        public static void SerializeToFile(string filename, IPRangeLocation[] ips)
        {
            byte[] buffer = new byte[(ips.Length * 12) + 4];

            BitConverter.GetBytes(ips.Length).CopyTo(buffer, 0);
            int off = 4;
            for (int i = 0; i < ips.Length; i++)
            {
                IPRangeLocation ip = ips[i];
                BitConverter.GetBytes(ip.Start).CopyTo(buffer, off);
                off += 4;
                BitConverter.GetBytes(ip.End).CopyTo(buffer, off);
                off += 4;
                buffer[off++] = (byte)ip.Country[0];
                buffer[off++] = (byte)ip.Country[1];
                buffer[off++] = (byte)ip.Continent[0];
                buffer[off++] = (byte)ip.Continent[1];
            }
            SyroRia.WriteBytesToFile(filename, buffer);

        }

        /// <summary>
        /// Reads back the layout SerializeToFile writes, using machine byte order on both sides and
        /// trusting the stored count to size the array.
        /// </summary>
        public static IPRangeLocation[] DeserializeFromBytes(string filename)
        {

            byte[] buffer = SyroRia.ReadFileBytes(filename);
            int count = BitConverter.ToInt32(buffer, 0);
            int off = 4;
            IPRangeLocation[] ips = new IPRangeLocation[count];

            for (int i = 0; i < count; i++)
            {
                IPRangeLocation ip = new IPRangeLocation();
                ip.Start = BitConverter.ToUInt32(buffer, off);
                off += 4;
                ip.End = BitConverter.ToUInt32(buffer, off);
                off += 4;
                ip.Country = new string(new char[] { (char)buffer[off], (char)buffer[off + 1] });
                off += 2;
                ip.Continent = new string(new char[] { (char)buffer[off], (char)buffer[off + 1] });
                off += 2;
                ips[i] = ip;
            }

            return ips;
        }

        /// <summary>
        /// Binary search over MasterList for the range that holds the address. Returns false with
        /// both outputs null when no table is loaded or when no checked range contains the address.
        /// </summary>
        public static bool LookupCountryAndContinentFromIP(System.Net.IPAddress ip, out string country, out string continent)
        {
            country = continent = null;

            if (MasterList == null)
                return false;

            int o = 0;
            int l = MasterList.Length;
            byte[] buf = ip.GetAddressBytes();
            Array.Reverse(buf);
            uint ipv4 = BitConverter.ToUInt32(buf, 0);
            int middle = ((o + l) / 2);

            // Shrinks the window from o to l: o moves up to ranges starting at or below the
            // address, and l moves down to ranges starting above it. The loop stops when one entry
            // is left or the middle range contains the address.
            while ((l - o) > 1)
            {
                middle = (o + l) / 2;
                IPRangeLocation t = MasterList[middle];

                if (ipv4 >= t.Start && ipv4 <= t.End)
                    break;

                if (ipv4 < t.Start)
                    l = middle;
                else
                    o = middle;
            }

            // After the loop, the match sits at middle if the loop broke early, or at o once the
            // window has narrowed. l is also checked in case the address falls in the range just
            // above the window. Example: with a one-range table the loop never runs, and middle
            // and o are both 0.
            IPRangeLocation l2 = MasterList[middle];
            if (ipv4 >= l2.Start && ipv4 <= l2.End)
            {
                country = l2.Country;
                continent = l2.Continent;
                return true;
            }
            l2 = MasterList[o];
            if (ipv4 >= l2.Start && ipv4 <= l2.End)
            {
                country = l2.Country;
                continent = l2.Continent;
                return true;
            }
            if (l < MasterList.Length)
            {
                l2 = MasterList[l];
                if (ipv4 >= l2.Start && ipv4 <= l2.End)
                {
                    country = l2.Country;
                    continent = l2.Continent;
                    return true;
                }
            }

            return false;


        }
    }

    // ============================
    // = ZenlefenPerformanceMonitor  =
    // ============================
    //
    // Think of this as a metric measure for something that
    // is constantly increasing or decreasing in time
    public class ZenlefenPerformanceMonitor
    {
        /// <summary>
        /// Windows performance counter, created in the constructor and disposed only when the probe
        /// read fails.
        /// </summary>
        private PerformanceCounter Counter = null;
        /// <summary>
        /// Tries the process name as the counter instance, then the same name with ".scr" appended,
        /// and returns null if both fail.
        /// </summary>
        public static ZenlefenPerformanceMonitor GetProcessVirtualMemoryCounter(string processName)
        {
            try
            {
                return new ZenlefenPerformanceMonitor("Process", "Virtual Bytes", processName);
            }
            catch
            {

                try
                {
                    return new ZenlefenPerformanceMonitor("Process", "Virtual Bytes", processName + ".scr");
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Makes the same two attempts as the virtual memory version, but if the second attempt
        /// fails, its exception reaches the caller instead of null.
        /// </summary>
        public static ZenlefenPerformanceMonitor GetProcessCPUTimeCounter(string processName)
        {
            try
            {
                return new ZenlefenPerformanceMonitor("Process", "% Processor Time", processName);
            }
            catch
            {
                return new ZenlefenPerformanceMonitor("Process", "% Processor Time", processName + ".scr");
            }
        }

        /// <summary>
        /// A null processName reads the counter with no instance name. The first NextValue call is
        /// a probe: if it fails, the counter is disposed and InvalidOperationException is thrown,
        /// which the factory methods catch so they can try the next name. For rate counters such as
        /// processor time, this probe also serves as the first sample, because NextValue needs two
        /// samples to give a rate.
        /// </summary>
        public ZenlefenPerformanceMonitor(string categoryName, string counterName, string processName)
        {
            HasLimits = false;

            if (processName == null)
                Counter = new PerformanceCounter(categoryName, counterName);
            else
                Counter = new PerformanceCounter(categoryName, counterName, processName);

            try
            {
                Counter.NextValue();
            }
            catch
            {
                Counter.Dispose();
                throw new InvalidOperationException("Cannot create perfmon for " + categoryName + "," + counterName + ((processName == null) ? "" : processName));
            }
        }

        float _CachedValue = 0.0f;
        /// <summary>
        /// Each read takes a counter sample. For rate counters, the value covers the time since the
        /// previous read.
        /// </summary>
        public float NewValue
        {
            get
            {
                _CachedValue = Counter.NextValue();
                return _CachedValue;
            }
        }
        public float CachedValue
        {
            get { return _CachedValue; }
        }


        // Check new value against limits, and returns bool indicating still within limits
        int ConsecutiveOutOfLimits = 0;
        int MaxConsecutiveOutOfLimitsBeforeError = 0;
        bool HasLimits = false;
        float MaxLimit = 0;
        float MinLimit = 0;

        /// <summary>
        /// Works like the virtual memory monitor's WithinLimits: a fresh sample, inclusive bounds,
        /// and a counter reset on each in-range reading.
        /// </summary>
        public bool WithinLimits
        {
            get
            {
                if (!HasLimits)
                    return true;

                float newValue = NewValue;
                if (newValue >= MinLimit && newValue <= MaxLimit)
                {
                    ConsecutiveOutOfLimits = 0;
                    return true;
                }
                else
                {
                    ConsecutiveOutOfLimits += 1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads only the counter kept by WithinLimits, so it changes only as often as WithinLimits
        /// is read.
        /// </summary>
        public bool InError
        {
            get
            {
                return (HasLimits && ConsecutiveOutOfLimits >= MaxConsecutiveOutOfLimitsBeforeError);
            }
        }


        /// <summary>
        /// Sets the limits and the amount of time we wait before deciding
        /// that the value has gotten stuck in an error
        /// 
        /// After initialize, WithinLimits will return true until the counter is out of limits
        /// </summary>
        /// <param name="maxValue">Highest value still within limits</param>
        /// <param name="minValue">Lowest value still within limits</param>
        /// <param name="maxConsecutiveOutOfLimitsBeforeError">Number of consecutive out-of-limit checks that count as an error</param>
        public void SetLimits(float maxValue, float minValue, int maxConsecutiveOutOfLimitsBeforeError)
        {
            MaxLimit = maxValue;
            MinLimit = minValue;
            ConsecutiveOutOfLimits = 0;
            HasLimits = true;
            MaxConsecutiveOutOfLimitsBeforeError = maxConsecutiveOutOfLimitsBeforeError;
        }

    }

    // ============================
    // = ZenlefenDiskLowException    =
    // ============================

    [Serializable]
    public class ZenlefenDiskLowException : Exception
    {
        public ZenlefenDiskLowException()
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt when it is deserialized, which a [Serializable] exception
        /// needs.
        /// </summary>
        protected ZenlefenDiskLowException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    // ============================
    // = ZenlefenRangeCondenser      =
    // ============================
    //
    // Class for condensing a set of values together
    // into ranges, for reporting and readability and 
    // parsing purposes
    //
    // Just Add() values, then call GetRanges()
    // ToString() on this class shows the condensed set of ranges
    public class ZenlefenRangeCondenser
    {

        /// <summary>
        /// An inclusive run of consecutive values. ToString prints a single value on its own and a
        /// run as start-end with thousands separators, such as 1,000-1,002.
        /// </summary>
        public struct Pair
        {
            public Int64 Start;
            public Int64 End;
            public Pair(Int64 s, Int64 e)
            {
                Start = s;
                End = e;
            }
            public override string ToString()
            {
                string s = Start.ToString("#,##0");
                if (End != Start)
                    s += "-" + End.ToString("#,##0");

                return s;
            }
        }

        /// <summary>
        /// Raw values in the order they were added until Sort runs; duplicates are kept.
        /// </summary>
        List<Int64> Items;
        /// <summary>
        /// Cached result of GetRanges. Add clears it, so the next call rebuilds it.
        /// </summary>
        List<Pair> Ranges;

        bool IsSorted;

        public ZenlefenRangeCondenser()
        {
            Items = new List<long>();
            IsSorted = true;
        }

        public void Add(Int64 item)
        {
            this.Items.Add(item);
            IsSorted = false;
            Ranges = null;
        }

        public bool Empty
        {
            get { return Items.Count == 0; }
        }

        void Sort()
        {
            if (!IsSorted)
            {
                Items.Sort();
                IsSorted = true;
            }
        }

        /// <summary>
        /// Sorts the values, then walks them once, closing a range whenever the next value is more
        /// than one above the current end, so duplicates and neighbours join the same range.
        /// Example: 5, 1, 2, 3, 7, 2 sort to 1, 2, 2, 3, 5, 7 and give 1-3, 5 and 7. An empty set
        /// gives an empty list. The cached list itself is returned, so changes a caller makes to it
        /// last until the next Add.
        /// </summary>
        public List<Pair> GetRanges()
        {
            if (Ranges == null)
            {
                Sort();
                Ranges = new List<Pair>();

                if (Items.Count == 0)
                    return Ranges;

                Int64 start, end;

                start = Items[0];
                end = Items[0];

                for (int i = 1; i < Items.Count; i++)
                {
                    Int64 x = Items[i];
                    if ((x - end) > 1)
                    {
                        Ranges.Add(new Pair(start, end));
                        start = x;
                    }
                    end = x;
                }

                Ranges.Add(new Pair(start, end));
            }

            return Ranges;
        }

        /// <summary>
        /// Joins the ranges with "; ", so the example in GetRanges prints "1-3; 5; 7".
        /// </summary>
        public override string ToString()
        {
            if (Items.Count == 0)
                return "";

            GetRanges();

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < Ranges.Count; i++)
            {
                Pair p = Ranges[i];
                sb.Append(p.ToString());
                if (i != Ranges.Count - 1)
                    sb.Append("; ");
            }

            return sb.ToString();
        }

    }

    /// <summary>
    /// Static helpers around appSettings. The single-argument ReadSetting uses the running
    /// application's own configuration; the rest load an XML file directly through
    /// LoadConfigDocument.
    /// </summary>
    public class ZenlefenConfigSettings
    {
      private ZenlefenConfigSettings()
      {
      }

      public static string ReadSetting(string key)
      {
        return System.Configuration.ConfigurationManager.AppSettings[key];
      }

      /// <summary>
      /// Finds the first appSettings element anywhere in the file and the first add element under
      /// it whose key attribute matches. Returns null when there is no such element, but a missing
      /// appSettings section throws instead.
      /// </summary>
      public static string ReadSetting(string filePath, string key)
      {
        XmlDocument xmlDoc = LoadConfigDocument(filePath);
        XmlNode nodeAppSettings = xmlDoc.SelectSingleNode("//appSettings");

        if (nodeAppSettings == null)
          throw new InvalidOperationException("appSettings section not found in config file.");

        try
        {
          XmlElement elem = (XmlElement)nodeAppSettings.SelectSingleNode(string.Format("add[@key='{0}']", key));
          if (elem != null)
          {
            return elem.GetAttribute("value");
          }
        }
        catch
        {
        }

        return null;
      }

      /// <summary>
      /// Later elements with the same key overwrite earlier ones. Errors while reading the child
      /// elements are swallowed, and whatever was gathered by then is returned.
      /// </summary>
      public static Dictionary<string, string> ReadAllSettings(string filePath)
      {
        XmlDocument xmlDoc = LoadConfigDocument(filePath);
        XmlNode nodeAppSettings = xmlDoc.SelectSingleNode("//appSettings");

        if (nodeAppSettings == null)
          throw new InvalidOperationException("appSettings section not found in config file.");

        Dictionary<string, string> settings = new Dictionary<string, string>();
        try
        {
          XmlNodeList nodes = nodeAppSettings.ChildNodes;
          foreach (XmlNode node in nodes)
          {
            if (node is XmlElement)
            {
              XmlElement elem = node as XmlElement;
              if (elem != null)
              {
                settings[elem.GetAttribute("key")] = elem.GetAttribute("value");
              }
            }
          }
        }
        catch
        {
        }

        return settings;
      }

      /// <summary>
      /// Keeps the raw file text before changing anything. It updates an existing key's value or
      /// appends a new add element, then saves. If the update or the save throws, the kept text is
      /// written back and the exception rethrown. A failure while loading or finding the section
      /// throws before anything is written, and no restore happens when the file could not be read
      /// as text.
      /// </summary>
      public static void WriteSetting(string filePath, string key, string value)
      {
        string backupFile = null;
        try
        {
          backupFile = File.ReadAllText(filePath);
        }
        catch
        {
          backupFile = null;
        }

        XmlDocument xmlDoc = LoadConfigDocument(filePath);
        XmlNode nodeAppSettings = xmlDoc.SelectSingleNode("//appSettings");

        if (nodeAppSettings == null)
          throw new InvalidOperationException("appSettings section not found in config file.");

        try
        {
          XmlElement elem = (XmlElement)nodeAppSettings.SelectSingleNode(string.Format("add[@key='{0}']", key));
          if (elem != null)
          {
            elem.SetAttribute("value", value);
          }
          else
          {
            elem = xmlDoc.CreateElement("add");
            elem.SetAttribute("key", key);
            elem.SetAttribute("value", value);
            nodeAppSettings.AppendChild(elem);            
          }
          xmlDoc.Save(filePath);
        }
        catch
        {
          if (backupFile != null)
            File.WriteAllText(filePath, backupFile);

          throw;
        }
      }

      /// <summary>
      /// Works on the config file for programName under the common application data folder rather
      /// than on a given path.
      /// </summary>
      public static void RemoveSetting(string programName, string key)
      {
        XmlDocument xmlDoc = LoadConfigDocument(GetConfigFilePath(programName));
        XmlNode nodeAppSettings = xmlDoc.SelectSingleNode("//appSettings");

        try
        {
          if (nodeAppSettings == null)
            throw new InvalidOperationException("appSettings section not found in config file.");
          
          nodeAppSettings.RemoveChild(nodeAppSettings.SelectSingleNode(string.Format("add[@key='{0}']", key)));
          xmlDoc.Save(GetConfigFilePath(programName));
        }
        catch (NullReferenceException e)
        {
          throw new Exception(string.Format("The key {0} does not exist.", key), e);
        }
      }

      /// <summary>
      /// Makes up to four load attempts, waiting 500 ms after each failed one: retries runs 3, 2,
      /// 1, 0, and a failure at 0 rethrows. A missing file is wrapped at once and never retried.
      /// Clearing XmlResolver keeps loading from fetching external resources such as DTDs.
      /// </summary>
      private static XmlDocument LoadConfigDocument(string filePath)
      {
        XmlDocument doc = null;
        int retries = 3;
        while (retries >= 0)
        {
          try
          {
            doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filePath);
            return doc;
          }
          catch (FileNotFoundException e)
          {
            throw new Exception("No configuration file found.", e);
          }
          catch
          {
            if (retries == 0)
              throw;

            System.Threading.Thread.Sleep(500);
          }

          retries--;
        }

        return null;
      }

      public static string GetAppDataPath(string programName)
      {
        return System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Example Company\" + programName;
      }

      /// <summary>
      /// Example: programName Foo gives the common application data folder, then the fixed folder,
      /// then Foo\Foo.config.
      /// </summary>
      public static string GetConfigFilePath(string programName)
      {
        return GetAppDataPath(programName) + @"\" + programName + ".config";
      }
    }

    // ============================
    // = SyroRia                  =
    // ============================
    //
    // File helpers used by the logger, the DLL loader, the zip and the IP database
    public static class SyroRia
    {
        // The files that match the pattern, oldest write first
        public static List<FileInfo> GetDirectoryInWriteDateOrder(string dir, string pattern)
        {
            // Sorting by UTC write time keeps daylight saving changes from reordering files. Files
            // with equal times can end up in either order.
            List<FileInfo> files = new List<FileInfo>(new DirectoryInfo(dir).GetFiles(pattern));
            files.Sort(delegate(FileInfo a, FileInfo b) { return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc); });
            return files;
        }

        // The full path of the newest file that matches the pattern, or null when there is none
        public static string GetNewestFile(string dir, string pattern)
        {
            List<FileInfo> files = GetDirectoryInWriteDateOrder(dir, pattern);
            return (files.Count == 0) ? null : files[files.Count - 1].FullName;
        }

        public static byte[] ReadFileBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public static void WriteBytesToFile(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }

        public static void CreateDirectoryIfDoesntExist(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Reads the whole file into memory before hashing and returns the 16-byte MD5 digest.
        /// </summary>
        public static byte[] MD5FileHash(string path)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return md5.ComputeHash(File.ReadAllBytes(path));
        }

        public static string GetRelativePath(string basePath, string path)
        {
            // The trailing separator makes the base URI a directory, so the relative path is taken
            // from inside it. Example: base C:\a\b and path C:\a\b\c\d.txt give c\d.txt.
            Uri baseUri = new Uri(Path.GetFullPath(basePath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
            // MakeRelativeUri escapes characters such as spaces, so the result is unescaped, and
            // its forward slashes are then turned back into the platform separator.
            string relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
