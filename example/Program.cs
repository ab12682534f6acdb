/*
 * Writes three entries to a file log in the folder named by the only argument, one of them
 * carrying the mean of 1000 draws from a normal with mean 10 and SD 2. It then opens the newest
 * log file in that folder as a read-only logger and prints its entries in the order they were
 * written.
 */
using System;
using System.Collections.Generic;
using Zenlefen.Logger;
using Zenlefen.Probability;
using Zenlefen.Utilities;

namespace Zenlefen.Example
{
    // Logs a few entries into the folder given, with the mean of some normal samples,
    // then reads the newest log file back and prints its entries.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono Example.exe LOG_FOLDER");
                return 1;
            }

            QLogger logger = new QLogger(false, args[0], null);
            logger.LogDebug0("Example", "Starting");

            SingleNormalPD normal = new SingleNormalPD(10.0, 2.0);
            QRand rand = new QRand(42);
            double sum = 0;
            for (int i = 0; i < 1000; i++)
                sum += normal.GetSample(rand);
            logger.LogInfo("Example", "Mean of 1000 samples of " + normal + ": " + (sum / 1000).ToString("0.000"));
            logger.LogWarning("Example", "Finished after " + rand.Counter + " draws");

            QLogger read = QLogger.NewReadOnlyListLoggerFromFile(QLogger.GetNewestLogFile(args[0]));
            // An unlimited count, the lowest level and a null module take every entry; they come
            // back newest first, so Reverse restores the writing order.
            List<QLogEntry> entries = read.GetLogEntriesFiltered(int.MaxValue, LOG_LEVEL.L0_DEBUG, null);
            entries.Reverse();
            foreach (QLogEntry entry in entries)
                Console.WriteLine(entry);
            return 0;
        }
    }
}
