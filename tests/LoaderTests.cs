/*
 * Starts the host window the way the start command does, with the loader DLL registered from the
 * install folder, and checks the loader's work. The loader copies the install folder into a new
 * folder under local application data, deletes copies marked with a clean-it-up file and leaves
 * other copies alone. The loaded extension exposes the add-in's ControlSync type through its
 * velvonixPublishButton field, and the tests read the add-in's members through reflection on that
 * type. Each test calls start and closes the window at its end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ArcMap;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.esriSystem;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The host stand-in starting with the sample map and the loader registered from the install
    /// folder, as the start command runs it.
    /// </summary>
    public class LoaderTests
    {
        /// <summary>
        /// The folder that holds the loader's copies; the first test compares its subfolders before
        /// and after start to find the new copy.
        /// </summary>
        private static readonly string copies = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelvoNix ArcMap Publisher");

        private static MainWindow start()
        {
            // Mono keeps the first PublishToVelvoNix a process loads; loading the tests' own first
            // keeps it from being a copy that a test's Shutdown deletes.
            typeof(PublishToVelvoNixAddIn.ControlSync).Assembly.GetName();
            Host.Register(Path.Combine(TestPaths.InstallDir, "PublishToVelvoNixAddInLoader.dll"));
            // The window opens the sample map document kept under the repository's stubs.
            var window = new MainWindow(Path.Combine(TestPaths.RepoRoot, "stubs", "ArcMap", "sample", "sample.json"));
            window.Show();
            return window;
        }

        /// <summary>
        /// The add-in's ControlSync, as the loaded extension holds it.
        /// </summary>
        private static Type plugin(MainWindow window)
        {
            // velvonixPublishButton is a public static field holding a Type; Single fails the test
            // unless exactly one extension is loaded.
            return (Type)window.App.Extensions.Single().GetType().GetField("velvonixPublishButton").GetValue(null);
        }

        [Fact]
        public void StartLoadsAddInFromFreshCopyAndCloseRemovesIt()
        {
            // A copy marked with clean-it-up must be gone after start, while the unmarked in-use
            // copy must stay.
            string marked = Directory.CreateDirectory(Path.Combine(copies, "marked")).FullName;
            File.WriteAllText(Path.Combine(marked, "clean-it-up"), "1");
            string inUse = Directory.CreateDirectory(Path.Combine(copies, "in-use")).FullName;
            // Folders present before start; the one new folder afterwards is the loader's copy,
            // and Single fails if there is none or more than one.
            string[] before = Directory.GetDirectories(copies);

            MainWindow window = start();
            string copy = Directory.GetDirectories(copies).Except(before).Single();
            var extension = (IExtensionConfig)window.App.Extensions.Single();
            Assert.False(Directory.Exists(marked));
            Assert.True(Directory.Exists(inUse));
            // The copy holds exactly the file names of the install folder.
            Assert.Equal(Directory.GetFiles(TestPaths.InstallDir).Select(Path.GetFileName).OrderBy(f => f), Directory.GetFiles(copy).Select(Path.GetFileName).OrderBy(f => f));
            // The runtime keeps the tests' own PublishToVelvoNix, so only the install folder's is
            // ruled out here.
            Assert.NotEqual(Path.Combine(TestPaths.InstallDir, "PublishToVelvoNix.dll"), plugin(window).Assembly.Location.Replace(@"\", "/"));
            Assert.Equal("VelvoNix Publisher", extension.ProductName);
            Assert.Equal("VelvoNix", ((IExtension)extension).Name);
            // pathOrigin, a private static field of ControlSync, holds the install folder with a
            // trailing separator, not the copy's folder.
            Assert.Equal(TestPaths.InstallDir + Path.DirectorySeparatorChar, plugin(window).GetField("pathOrigin", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));

            Exception closing = null;
            // Errors thrown on the UI thread while the window closes arrive through
            // Application.ThreadException; the handler keeps the last one so the test can require
            // that none came.
            System.Threading.ThreadExceptionEventHandler failed = (sender, e) => closing = e.Exception;
            Application.ThreadException += failed;
            window.Close();
            Application.ThreadException -= failed;
            Assert.Null(closing);
            // After closing, the copy is either removed or marked with clean-it-up, which the
            // first part of this test shows makes the next start delete it.
            Assert.True(!Directory.Exists(copy) || File.Exists(Path.Combine(copy, "clean-it-up")));
            // in-use was made by this test, so it is removed by hand.
            Directory.Delete(inUse);
        }

        [Fact]
        public void ToolbarHasThreeCommandsAndPublishNeedsTheExtension()
        {
            MainWindow window = start();
            var buttons = window.Toolbar.Items.OfType<ToolStripButton>().ToList();
            // The three toolbar buttons in this order, each command with a Bitmap set and all
            // enabled while the extension is loaded.
            Assert.Equal(new[] { "VelvoNix Publisher", "Open VelvoNix in your browser", "VelvoNix Publisher Help" }, buttons.Select(b => b.Text));
            Assert.All(buttons, b => Assert.NotEqual(0, ((ICommand)b.Tag).Bitmap));
            Assert.All(buttons, b => Assert.True(b.Enabled));

            var extensions = window.App.Extensions.ToList();
            // With no extension loaded, only the first button, the publisher, is turned off; the
            // extensions are put back before closing.
            window.App.Extensions.Clear();
            window.UpdateButtons();
            Assert.Equal(new[] { false, true, true }, buttons.Select(b => b.Enabled));
            window.App.Extensions.AddRange(extensions);
            window.Close();
        }

        [Fact]
        public void PublishOpensPublisherWindowOverHostWindow()
        {
            MainWindow window = start();
            Form publisher = null;
            var timer = new Timer() { Interval = 500 };
            // The tick runs every 500 ms on the UI thread while the click below is still running;
            // it takes the first open form other than the host as the publisher and closes it,
            // after which the click returns with publisher set.
            timer.Tick += (sender, e) =>
            {
                publisher = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window);
                if (publisher == null)
                    return;
                timer.Stop();
                publisher.Close();
            };
            timer.Start();

            window.Toolbar.Items.OfType<ToolStripButton>().First().PerformClick();
            Assert.Equal("MainForm", publisher.GetType().Name);
            // The publisher window is owned by the host window.
            Assert.Same(window, publisher.Owner);
            // The add-in's ArcMapApplication.App static property holds the same application object
            // as the host.
            Assert.Same(window.App, plugin(window).Assembly.GetType("PublishToVelvoNixAddIn.ArcMapApplication").GetProperty("App").GetValue(null));
            Assert.Equal(TestPaths.InstallDir + Path.DirectorySeparatorChar, plugin(window).GetProperty("dllPath").GetValue(null));
            window.Close();
        }
    }
}
