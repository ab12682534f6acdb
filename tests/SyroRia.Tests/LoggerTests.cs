/*
 * Exercises QLogger as an in-memory queue that is filtered and drained, and as a file log that is
 * read back through a read-only logger. It also covers draining during concurrent filter changes,
 * the console consumer thread, rollover past a size limit and trimming a log folder oldest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zenlefen.Logger;

namespace Zenlefen.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void InMemoryLogFiltersAndDrains()
        {
            List<QLogEntry> seen = new List<QLogEntry>();
            // seen.Add is called for each logged entry whatever the filters, so it counts all
            // four.
            QLogger logger = new QLogger(true, null, seen.Add);
            logger.LogDebug0("Net", "connect");
            logger.LogInfo("Disk", "read ok");
            logger.LogWarning("Net", "slow\nreply");
            logger.LogError("Disk", "full");
            Assert.Equal(4, seen.Count);
            Assert.Equal(4, logger.MessageCount);

            // MessageCount counts only queued entries passing the display filters: the L0 debug
            // entry drops out, leaving 3, and with module Net only the warning is left.
            logger.FilterLevelDisplay = LOG_LEVEL.L2_INFO;
            Assert.Equal(3, logger.MessageCount);
            logger.FilterModule = "Net";
            Assert.Equal(1, logger.MessageCount);
            logger.FilterModule = "";
            // Messages containing o are read ok and slow\nreply, as connect stays below the
            // display level; the warning prints as two lines with reply alone on the last, and
            // reading the strings drains the queue to 0.
            logger.FilterText = "o";
            List<string> lines = logger.GetLogEntriesAsStrings();
            Assert.Equal(3, lines.Count);
            Assert.EndsWith("read ok", lines[0]);
            Assert.Equal("reply", lines[2]);
            Assert.Equal(0, logger.MessageCount);

            // GetLogEntriesFiltered still finds drained entries and ignores the display level,
            // returning at most the count asked, newest first, so the L0 entry connect comes back.
            List<QLogEntry> newest = logger.GetLogEntriesFiltered(2, LOG_LEVEL.L0_DEBUG, "Net");
            Assert.Equal(new[] { "slow\nreply", "connect" }, newest.ConvertAll(e => e.Message));
            Assert.Equal("full", logger.GetLogEntriesFiltered(5, LOG_LEVEL.L4_ERROR, null).Single().Message);
        }

        [Fact]
        public void DrainingWhileAFilterChangesDoesNotThrow()
        {
            // A thousand entries make each drain long enough to overlap the other thread's filter
            // changes; the test passes if nothing throws.
            QLogger logger = new QLogger(true, null, null);
            for (int i = 0; i < 1000; i++)
                logger.LogInfo("Mod", "entry " + i);
            bool stop = false;
            Thread filterer = new Thread(() => { while (!stop) { logger.FilterText = "entry"; logger.FilterText = "none"; } });
            filterer.Start();
            try
            {
                for (int i = 0; i < 200; i++)
                    logger.GetLogEntriesAsStrings();
            }
            finally
            {
                stop = true;
                filterer.Join();
            }
        }

        [Fact]
        public void ConsoleConsumerThreadPrintsEntries()
        {
            QLogger logger = new QLogger(true, null, null);
            logger.LogInfo("Mod", "to the console");
            StringWriter output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            try
            {
                // The consumer thread writes drained entries to Console.Out, redirected here to a
                // StringWriter that is polled up to 100 times, 50 ms apart.
                logger.LaunchConsoleConsumerThread();
                string text = "";
                for (int i = 0; i < 100 && !text.Contains("to the console"); i++)
                {
                    Thread.Sleep(50);
                    lock (Console.Out)
                        text = output.ToString();
                }
                Assert.Contains("| L2_INFO  | to the console", text);
            }
            finally
            {
                Console.SetOut(original);
            }
        }

        [Fact]
        public void FileLogReadsBackWithExceptionLinesJoined()
        {
            string dir = TestFolders.New();
            QLogger logger = new QLogger(false, dir, null);
            logger.VersionString = "v1.2.3";
            // Raising the file level to L1_DEBUG keeps the LogDebug0 entry out of the file, so
            // three entries read back.
            logger.FilterLevelFile = LOG_LEVEL.L1_DEBUG;
            logger.LogDebug0("Mod", "below the file level");
            logger.LogInfo("Mod", "first");
            // This entry spans two lines in the file but reads back as one L4_ERROR entry;
            // Exceptions.log also gets the VersionString.
            logger.LogException("Mod", "prefix", new InvalidOperationException("boom"));
            logger.LogWarning("Other", "last");

            QLogger read = QLogger.NewReadOnlyListLoggerFromFile(QLogger.GetNewestLogFile(dir));
            List<QLogEntry> entries = read.GetLogEntriesFiltered(10, LOG_LEVEL.L0_DEBUG, null);

            Assert.Equal(3, entries.Count);
            Assert.Equal("last", entries[0].Message);
            Assert.Equal("Other", entries[0].Module);
            Assert.Equal(LOG_LEVEL.L3_WARN, entries[0].Level);
            Assert.Equal("Exception @ prefix" + Environment.NewLine + "System.InvalidOperationException: boom", entries[1].Message);
            Assert.Equal(LOG_LEVEL.L4_ERROR, entries[1].Level);
            Assert.Equal("first", entries[2].Message);
            Assert.Contains("Version: v1.2.3", File.ReadAllText(Path.Combine(dir, "Exceptions.log")));
        }

        [Fact]
        public void FileLogRollsOverPastMaxSize()
        {
            string dir = TestFolders.New();
            QLogger logger = new QLogger(false, dir, null);
            // With this limit 1023 entries stay in one file and the 1024th starts a second, whose
            // whole text is the restart notice; the pause of over a second comes before that
            // entry.
            logger.SetMaxFileSize(100);
            for (int i = 0; i < 1023; i++)
                logger.LogInfo("Mod", "entry " + i);
            Thread.Sleep(1100);
            Assert.Single(Directory.GetFiles(dir, "2*.log"));

            logger.LogInfo("Mod", "entry 1023");

            Assert.Equal(2, Directory.GetFiles(dir, "2*.log").Length);
            Assert.Equal("Restart log file due to size constraints", File.ReadAllText(QLogger.GetNewestLogFile(dir)).Trim());
        }

        [Fact]
        public void TrimLogDirectoryDeletesOldestFirst()
        {
            string dir = TestFolders.New();
            // Write times one day apart in array order make 2b the oldest and 2a the newest,
            // unlike alphabetical order.
            string[] oldestFirst = { "2b.log", "2c.log", "2a.log" };
            for (int i = 0; i < oldestFirst.Length; i++)
            {
                string path = Path.Combine(dir, oldestFirst[i]);
                File.WriteAllBytes(path, new byte[100]);
                File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1 + i));
            }

            // Three 100-byte files make 300 bytes, over 250; deleting only 2b leaves 200, so 2c
            // stays and 2a is found newest by write time.
            QLogger.TrimLogDirectoryToMaxSize(dir, 250);

            Assert.False(File.Exists(Path.Combine(dir, "2b.log")));
            Assert.True(File.Exists(Path.Combine(dir, "2c.log")));
            Assert.Equal(Path.Combine(dir, "2a.log"), QLogger.GetNewestLogFile(dir));
        }
    }
}
