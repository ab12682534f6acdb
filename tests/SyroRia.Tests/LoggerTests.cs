using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using Zenlefen.Logger;

namespace Zenlefen.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void FileLogReadsBackWithExceptionLinesJoined()
        {
            string dir = TestFolders.New();
            QLogger logger = new QLogger(false, dir, null);
            logger.VersionString = "v1.2.3";
            logger.FilterLevelFile = LOG_LEVEL.L1_DEBUG;
            logger.LogDebug0("Mod", "below the file level");
            logger.LogInfo("Mod", "first");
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
            string[] oldestFirst = { "2b.log", "2c.log", "2a.log" };
            for (int i = 0; i < oldestFirst.Length; i++)
            {
                string path = Path.Combine(dir, oldestFirst[i]);
                File.WriteAllBytes(path, new byte[100]);
                File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1 + i));
            }

            QLogger.TrimLogDirectoryToMaxSize(dir, 250);

            Assert.False(File.Exists(Path.Combine(dir, "2b.log")));
            Assert.True(File.Exists(Path.Combine(dir, "2c.log")));
            Assert.Equal(Path.Combine(dir, "2a.log"), QLogger.GetNewestLogFile(dir));
        }
    }
}
