using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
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
            QRand reference = new QRand(7);
            double[] draws = new double[350001];
            for (int i = 0; i < draws.Length; i++)
                draws[i] = reference.NextDouble();

            QRandStateCache cache = new QRandStateCache(new QRand(7));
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

            Assert.Throws<InvalidDataException>(() => RuntimeDLL.NewFromFile(TestFolders.Build, file, new byte[16]));
            RuntimeDLL dll = RuntimeDLL.NewFromFile(TestFolders.Build, file, hash);
            dll.WeakLoad();

            Assert.StartsWith("Hello you", ((IGreeter)dll.BindToInterface(typeof(IGreeter))).Greet("you"));
        }

        [Fact]
        public void GetDLLContainingInterfaceSearchesReferencedAssemblies()
        {
            RuntimeDLL dll = RuntimeDLL.GetDLLContainingInterface(typeof(IGreeter));

            Assert.Equal(typeof(Greeter).Assembly, dll.LoadedAssembly);
            Assert.IsType<Greeter>(dll.BindToInterface(typeof(IGreeter)));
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
    }
}
