using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Folders the tests share: the install folder the build writes, and the service stand-in's
    /// home (its update site and stored files), as stubs/VelvoNixServer/setup.sh lays them out.
    /// </summary>
    public static class TestPaths
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "Directory.Build.props")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static string InstallDir { get { return Path.Combine(RepoRoot, "install"); } }

        public static string StandInHome
        {
            get { return Environment.GetEnvironmentVariable("VELVONIX_HOME") ?? "/tmp/velvonix"; }
        }

        public static string Site { get { return Path.Combine(StandInHome, "site"); } }

        public static string Storage { get { return Path.Combine(StandInHome, "storage"); } }
    }
}
