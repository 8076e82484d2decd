/*
 * Runs AutoUpdate.exe under mono in a fresh temporary folder that holds a copy of the installed
 * add-in DLL, against the update site folder that the tests change. The constructor builds that
 * folder and remembers the site's version file; Dispose puts the file back and removes what the
 * tests added to the site, so the tests can run in any order. Publish writes the version and its
 * files, and Run starts the updater and returns its exit code: 0 after an update, 1 when the site
 * holds the installed version, 2 with no argument, 3 when a listed file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AutoUpdate.exe run under Mono in a temporary install folder, against the update site of the
    /// service stand-in (stubs/VelvoNixServer).
    /// </summary>
    public class AutoUpdateTests : IDisposable
    {
        /// <summary>
        /// Written to the version file and always used as the name of the site folder that Publish
        /// fills and Dispose deletes.
        /// </summary>
        const string NewVersion = "99.1.2.3";
        readonly string dir = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N"));
        readonly string versionFile = Path.Combine(TestPaths.Site, "version");
        readonly string oldVersion;
        readonly string dllVersion;

        public AutoUpdateTests()
        {
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(TestPaths.InstallDir, "AutoUpdate.exe"), Path.Combine(dir, "AutoUpdate.exe"));
            string dll = Path.Combine(TestPaths.InstallDir, "PublishToVelvoNix.dll");
            // Without PublishToVelvoNix.dll in the install folder, ArcObjects.dll is copied under
            // that name, so the temporary folder holds a DLL of that name either way.
            File.Copy(File.Exists(dll) ? dll : Path.Combine(TestPaths.InstallDir, "ArcObjects.dll"), Path.Combine(dir, "PublishToVelvoNix.dll"));
            dllVersion = FileVersionInfo.GetVersionInfo(Path.Combine(dir, "PublishToVelvoNix.dll")).FileVersion;
            // Null when the site had no version file; Dispose then deletes the file instead of
            // writing it back.
            oldVersion = File.Exists(versionFile) ? File.ReadAllText(versionFile) : null;
        }

        public void Dispose()
        {
            if (oldVersion != null)
                File.WriteAllText(versionFile, oldVersion);
            else
                File.Delete(versionFile);
            if (Directory.Exists(Path.Combine(TestPaths.Site, NewVersion)))
                Directory.Delete(Path.Combine(TestPaths.Site, NewVersion), true);
            File.Delete(Path.Combine(TestPaths.Site, "escape.txt"));
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Puts the version on the site, with the given files (name, content pairs) in its folder.
        /// </summary>
        void Publish(string version, params string[] files)
        {
            File.WriteAllText(versionFile, version);
            // The files always go into the NewVersion folder, whatever version string was written
            // above.
            Directory.CreateDirectory(Path.Combine(TestPaths.Site, NewVersion));
            // The files come in name, content pairs: ("a", "1", "b", "2") writes file a holding 1
            // and file b holding 2.
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(TestPaths.Site, NewVersion, files[i]), files[i + 1]);
        }

        int Run(string args)
        {
            var info = new ProcessStartInfo("mono", "AutoUpdate.exe " + args) { WorkingDirectory = dir, UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                // Fails the test if the updater runs longer than a minute, so the exit code is
                // read only after the process has ended.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void NewVersionIsFetchedAndMovedInSkippingEntriesOutsideTheFolder()
        {
            File.WriteAllText(Path.Combine(TestPaths.Site, "escape.txt"), "outside");
            // The filelist names extra.txt and ../escape.txt; the second leads out of the version
            // folder to the file written just above, which must not reach the install folder.
            Publish(NewVersion, "PublishToVelvoNix10.2.dll", "new dll", "extra.txt", "extra", "filelist", "extra.txt\n../escape.txt\n");

            Assert.Equal(0, Run("10.2"));

            Assert.Equal("new dll", File.ReadAllText(Path.Combine(dir, "PublishToVelvoNix.dll")));
            Assert.Equal("extra", File.ReadAllText(Path.Combine(dir, "extra.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "escape.txt")));
            // No update-tmp folder is left in the install folder after the run.
            Assert.False(Directory.Exists(Path.Combine(dir, "update-tmp")));
        }

        [Fact]
        public void SameVersionGives1AndNoArgumentGives2()
        {
            Publish(dllVersion);

            Assert.Equal(1, Run("10.2"));
            Assert.Equal(2, Run(""));
        }

        [Fact]
        public void FileMissingOnTheSiteGives3AndLeavesTheDllInPlace()
        {
            byte[] installed = File.ReadAllBytes(Path.Combine(dir, "PublishToVelvoNix.dll"));
            Publish(NewVersion, "PublishToVelvoNix10.2.dll", "new dll", "filelist", "missing.txt\n");

            Assert.Equal(3, Run("10.2"));

            Assert.Equal(installed, File.ReadAllBytes(Path.Combine(dir, "PublishToVelvoNix.dll")));
        }
    }
}
