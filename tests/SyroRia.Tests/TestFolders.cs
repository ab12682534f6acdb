using System;
using System.IO;

namespace Zenlefen.Tests
{
    static class TestFolders
    {
        // A new empty folder under the temp path
        public static string New()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SyroRiaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // xunit shadow-copies the test assembly: the build folder is the folder of its CodeBase
        public static string Build
        {
            get { return Path.GetDirectoryName(new Uri(typeof(TestFolders).Assembly.CodeBase).LocalPath); }
        }
    }
}
