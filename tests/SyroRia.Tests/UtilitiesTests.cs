/*
 * Checks utilities one test each, with fresh temp folders for anything written to disk and fixed
 * seeds for random data. They cover seeking a QRand to any draw, loading and binding the plug-in,
 * zipping, IP range lookup, encryption round trips, resource monitors, range condensing, config
 * settings and basic statistics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Zenlefen.Tests.Plugin;
using Zenlefen.Utilities;

namespace Zenlefen.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void QRandStateCacheSyncsToAnyCounter()
        {
            // draws[n] is the double drawn after n earlier draws, since each NextDouble goes
            // through Sample, which takes one NextULong and advances Counter by one; the extra
            // slot holds index 350000.
            QRand reference = new QRand(7);
            double[] draws = new double[350001];
            for (int i = 0; i < draws.Length; i++)
                draws[i] = reference.NextDouble();

            QRandStateCache cache = new QRandStateCache(new QRand(7));
            // Counters jump back and forth, to 0 and to the end, and after each sync the next draw
            // must match the reference; BadOrderDebug is expected to stay false for this order.
            foreach (uint n in new uint[] { 250000, 120000, 99999, 100000, 350000, 5, 199999, 130000, 0, 260000 })
            {
                cache.SyncQRandToCounter(n);
                Assert.Equal(draws[n], cache.RandomGenerator.NextDouble());
            }
            Assert.False(cache.BadOrderDebug);
        }

        [Fact]
        public void RuntimeDLLChecksHashThenBinds()
        {
            string file = "SyroRia.TestPlugin.dll";
            byte[] hash = MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(TestFolders.Build, file)));

            // A hash that does not match the file's MD5 makes NewFromFile throw.
            Assert.Throws<InvalidDataException>(() => RuntimeDLL.NewFromFile(TestFolders.Build, file, new byte[16]));
            RuntimeDLL dll = RuntimeDLL.NewFromFile(TestFolders.Build, file, hash);
            dll.WeakLoad();

            // Greet names the domain it runs in, here the test runner's own, so only the start of
            // the reply is checked.
            Assert.StartsWith("Hello you", ((IGreeter)dll.BindToInterface(typeof(IGreeter))).Greet("you"));
        }

        [Fact]
        public void GetDLLContainingInterfaceSearchesReferencedAssemblies()
        {
            RuntimeDLL dll = RuntimeDLL.GetDLLContainingInterface(typeof(IGreeter));

            Assert.Equal(typeof(Greeter).Assembly, dll.LoadedAssembly);
            Assert.IsType<Greeter>(dll.BindToInterface(typeof(IGreeter)));
            // IUnimplemented has no implementing class, so no DLL is found and null comes back.
            Assert.Null(RuntimeDLL.GetDLLContainingInterface(typeof(IUnimplemented)));
        }

        public interface IUnimplemented
        {
        }

        [Fact]
        public void ZipEntriesAreNamedRelativeToBasePath()
        {
            string dir = TestFolders.New();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "beta");
            string zip = Path.Combine(dir, "out.zip");

            // Entries are named relative to the base path with forward slashes, as zip names use,
            // so sub/a.txt and b.txt; out.zip itself is not in the list, giving 2 entries.
            ZenlefenZip.CreateZipFile(zip, new[] { Path.Combine(dir, "sub", "a.txt"), Path.Combine(dir, "b.txt") }, dir);

            using (ZipFile zf = new ZipFile(zip))
            {
                Assert.Equal(2, zf.Count);
                Assert.Equal("alpha", new StreamReader(zf.GetInputStream(zf.GetEntry("sub/a.txt"))).ReadToEnd());
                Assert.Equal("beta", new StreamReader(zf.GetInputStream(zf.GetEntry("b.txt"))).ReadToEnd());
            }
        }

        [Fact]
        public void IPRangeLocationLooksUpFromSerializedFile()
        {
            string file = Path.Combine(TestFolders.New(), "ip.db");
            IPRangeLocation.SerializeToFile(file, new[] {
                new IPRangeLocation(0x01000000, 0x010000FF, "AU", "OC"),
                new IPRangeLocation(0x02000000, 0x02FFFFFF, "FR", "EU"),
                new IPRangeLocation(0x05000000, 0x0500000A, "US", "NA") });
            IPRangeLocation.InitDB(file);
            string country, continent;

            Assert.True(IPRangeLocation.LookupCountryAndContinentFromIP(IPAddress.Parse("2.3.4.5"), out country, out continent));
            Assert.Equal("FR", country);
            Assert.Equal("EU", continent);
            Assert.False(IPRangeLocation.LookupCountryAndContinentFromIP(IPAddress.Parse("3.0.0.1"), out country, out continent));
        }

        [Fact]
        public void SingleKeyEncryptionRoundTrips()
        {
            ZenlefenSingleKeyEncryption des = new ZenlefenSingleKeyEncryption(ZenlefenSingleKeyEncryption.GenerateKey());
            byte[] data = new byte[5000];
            new Random(1).NextBytes(data);

            byte[] encrypted = des.Encrypt(data);
            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, des.Decrypt(encrypted));
            // Input one byte past MAX_LEN is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => des.Encrypt(new byte[ZenlefenSingleKeyEncryption.MAX_LEN + 1]));
        }

        [Fact]
        public void PublicKeyEncryptionSignsAndEncrypts()
        {
            byte[] pair, publicKey;
            // owner, built from the pair, signs and decrypts; others, built from the public key,
            // verifies and encrypts, and rejects the signature on data differing by one letter's
            // case.
            ZenlefenPublicKeyEncryption.GenerateKeyPairs(out pair, out publicKey);
            ZenlefenPublicKeyEncryption owner = new ZenlefenPublicKeyEncryption(pair);
            ZenlefenPublicKeyEncryption others = new ZenlefenPublicKeyEncryption(publicKey);
            byte[] data = Encoding.UTF8.GetBytes("signed and sealed");

            byte[] signature = owner.Sign(data);
            Assert.True(others.Verify(data, signature));
            Assert.False(others.Verify(Encoding.UTF8.GetBytes("signed and sealeD"), signature));
            Assert.Equal(data, owner.Decrypt(others.Encrypt(data)));
        }

        [Fact]
        public void MonitorsGoInErrorAfterSetChecksOutOfLimits()
        {
            ZenlefenVirtualMemoryMonitor memory = new ZenlefenVirtualMemoryMonitor();
            memory.SetLimits(float.MaxValue, 1, 2);
            Assert.True(memory.WithinLimits);
            // With 2 as the third argument the first out-of-limits check leaves InError false and
            // the second sets it; the counter below, given 1, is in error after one check.
            memory.SetLimits(1, 0, 2);
            Assert.False(memory.WithinLimits);
            Assert.False(memory.InError);
            Assert.False(memory.WithinLimits);
            Assert.True(memory.InError);

            // Mono names a process's instance by its id
            string instance = Process.GetCurrentProcess().Id.ToString();
            ZenlefenPerformanceMonitor counter = ZenlefenPerformanceMonitor.GetProcessVirtualMemoryCounter(instance);
            counter.SetLimits(float.MaxValue, 1, 1);
            Assert.True(counter.WithinLimits);
            counter.SetLimits(1, 0, 1);
            Assert.False(counter.WithinLimits);
            Assert.True(counter.InError);

            ZenlefenPerformanceMonitor cpu = ZenlefenPerformanceMonitor.GetProcessCPUTimeCounter(instance);
            // About 300 ms of busy work so the process's CPU-time counter reads above zero.
            Stopwatch busy = Stopwatch.StartNew();
            double sum = 0;
            while (busy.ElapsedMilliseconds < 300)
                sum += Math.Sqrt(sum + 1);
            Assert.True(cpu.NewValue > 0);
        }

        [Fact]
        public void RangeCondenserJoinsConsecutiveValues()
        {
            ZenlefenRangeCondenser condenser = new ZenlefenRangeCondenser();
            // Added out of order, values come back sorted with consecutive runs joined: 3, 4, 5
            // become 3-5 and 9, 10 become 9-10; adding 6 later bridges 3-5 and 7 into 3-7.
            foreach (long value in new long[] { 12, 4, 9, 3, 5, 10, 7 })
                condenser.Add(value);

            Assert.Equal("3-5; 7; 9-10; 12", condenser.ToString());
            condenser.Add(6);
            Assert.Equal("3-7; 9-10; 12", condenser.ToString());
        }

        [Fact]
        public void ConfigSettingsWriteReadAndRemove()
        {
            // A unique program name gives a fresh app-data folder, deleted in finally whatever
            // happens.
            string program = "SyroRiaTests" + Guid.NewGuid().ToString("N");
            string file = ZenlefenConfigSettings.GetConfigFilePath(program);
            Directory.CreateDirectory(ZenlefenConfigSettings.GetAppDataPath(program));
            File.WriteAllText(file, "<configuration><appSettings /></configuration>");
            try
            {
                ZenlefenConfigSettings.WriteSetting(file, "color", "red");
                ZenlefenConfigSettings.WriteSetting(file, "size", "3");
                // Writing color again replaces its value rather than adding a key, so two settings
                // remain.
                ZenlefenConfigSettings.WriteSetting(file, "color", "blue");
                Assert.Equal("blue", ZenlefenConfigSettings.ReadSetting(file, "color"));
                Assert.Equal(new Dictionary<string, string> { { "color", "blue" }, { "size", "3" } }, ZenlefenConfigSettings.ReadAllSettings(file));

                // RemoveSetting takes the program name, not the file path, and acts on the same
                // file.
                ZenlefenConfigSettings.RemoveSetting(program, "color");
                Assert.Null(ZenlefenConfigSettings.ReadSetting(file, "color"));
                Assert.Equal("3", ZenlefenConfigSettings.ReadSetting(file, "size"));

                // A file with no appSettings section makes ReadSetting throw
                // InvalidOperationException.
                File.WriteAllText(file, "<configuration />");
                Assert.Throws<InvalidOperationException>(() => ZenlefenConfigSettings.ReadSetting(file, "size"));
            }
            finally
            {
                Directory.Delete(ZenlefenConfigSettings.GetAppDataPath(program), true);
            }
        }

        [Fact]
        public void StatsOnKnownData()
        {
            // The sum is 40, so the average is 5; squared deviations total 32, and 32/8 = 4 gives
            // SD 2. Sorted, the data are 2,4,4,4,5,5,7,9, and the expected median 5 is the element
            // at index 4.
            double[] data = { 9, 4, 2, 4, 5, 4, 7, 5 };
            double max, min;
            ZenlefenStats.Range(data, out max, out min);

            Assert.Equal(9, max);
            Assert.Equal(2, min);
            Assert.Equal(5, ZenlefenStats.Median(data));
            Assert.Equal(5, ZenlefenStats.Average(data));
            Assert.Equal(2, ZenlefenStats.StandardDeviation(data), 12);
            // Constant data must give exactly 0, with no precision allowance, for the double and
            // float overloads alike.
            Assert.Equal(0, ZenlefenStats.StandardDeviation(new[] { 0.1, 0.1, 0.1 }));
            Assert.Equal(0, ZenlefenStats.StandardDeviation(new[] { 1.7f, 1.7f, 1.7f }));
            // The linear map 3x+1 gives correlation 1 and negation gives -1, to 12 places.
            Assert.Equal(1, ZenlefenStats.CorrelationCoefficient(data, Array.ConvertAll(data, x => 3 * x + 1)), 12);
            Assert.Equal(-1, ZenlefenStats.CorrelationCoefficient(data, Array.ConvertAll(data, x => -x)), 12);
        }
    }
}
