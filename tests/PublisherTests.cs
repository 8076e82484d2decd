/*
 * Drives the publisher window against the server in stubs/VelvoNixServer as user tester, with an
 * in-memory map of five feature layers over small files in a temporary folder. The constructor
 * clears the user's registry key, writes the ArcGIS version and adds the layers; open runs
 * ControlSync.Init and ShowForm on a new STA thread and waits until the layer list is filled.
 * Every control access then goes through onUi, which invokes on the form's thread, and waitFor
 * polls for up to a minute. Results are read from log rows (task|state|message), the document's
 * registry key and the API called with the stored key. Dispose closes a window left open and
 * deletes the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ArcMap;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PublishToVelvoNixAddIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The publisher window opened through ControlSync over a host window, driven through its own
    /// controls against the service stand-in (user tester).
    /// </summary>
    public class PublisherTests : IDisposable
    {
        /// <summary>
        /// The stored ApiKey and ApiKeyId sit in this key, and each document gets a doc: subkey
        /// under it holding its published map's id and URL.
        /// </summary>
        const string UserKey = @"Software\VelvoNix\ArcMap Publish\users\usr:tester";
        readonly string dataDir = Path.Combine(Path.GetTempPath(), "publisher-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Name, meters and the 0..10 extent are shared by every layer; one test swaps in a spatial
        /// reference without a factory code.
        /// </summary>
        readonly MapClass map = new MapClass() { Name = "Test Map", MapUnits = esriUnits.esriMeters, SpatialReference = new ProjectedCoordinateSystemClass() { FactoryCode = 3857 }, FullExtent = new EnvelopeClass() { XMin = 0, XMax = 10, YMin = 0, YMax = 10 } };
        /// <summary>
        /// A new document id per test, so each test's doc: key starts out absent.
        /// </summary>
        readonly string documentId = Guid.NewGuid().ToString();
        Thread ui;

        /// <summary>
        /// open sets hWnd to the handle of a plain Form made on the UI thread; FindExtensionByCLSID
        /// finds nothing.
        /// </summary>
        class HostApplication : IApplication
        {
            public IDocument Document { get; set; }
            public int hWnd { get; set; }
            public object CurrentTool { set { } }
            public IExtension FindExtensionByCLSID(UID extensionCLSID) { return null; }
        }

        /// <summary>
        /// A host whose window closes once the add-in is set up, before the publisher window opens.
        /// </summary>
        class ClosingHostApplication : IApplication
        {
            public bool Closed;
            public IDocument Document { get; set; }
            /// <summary>
            /// Once Closed is set, every read of hWnd throws.
            /// </summary>
            public int hWnd { get { if (Closed) throw new InvalidOperationException("The host window is gone."); return 0; } }
            public object CurrentTool { set { } }
            public IExtension FindExtensionByCLSID(UID extensionCLSID) { return null; }
        }

        public PublisherTests()
        {
            Directory.CreateDirectory(dataDir);
            // false: a missing key raises no error, so every test starts logged out.
            Registry.CurrentUser.DeleteSubKeyTree(UserKey, false);
            Registry.LocalMachine.CreateSubKey(@"Software\ESRI\ArcGIS").SetValue("RealVersion", "10.2.1");
            // Unique values on KIND: a default circle labelled other, a square for a and a picture
            // marker for b; publishing gives three styles, a first and the default circle last.
            var kinds = new UniqueValueRendererClass() { UseDefaultSymbol = true, DefaultLabel = "other", DefaultSymbol = new SimpleMarkerSymbolClass() { Style = esriSimpleMarkerStyle.esriSMSCircle, Size = 6, Color = rgb(1) } };
            kinds.set_Field(0, "KIND");
            kinds.AddValue("a", "A", new SimpleMarkerSymbolClass() { Style = esriSimpleMarkerStyle.esriSMSSquare, Size = 6, Color = rgb(2) });
            kinds.AddValue("b", "B", new PictureMarkerSymbolClass() { Size = 12 });
            // Breaks on SPEED normalized by LENGTH; the published layer is named roads by SPEED /
            // LENGTH.
            var speeds = new ClassBreaksRendererClass() { Field = "SPEED", MinimumBreak = 10, NormalizationType = esriDataNormalization.esriNormalizeByField, NormalizationField = "LENGTH" };
            speeds.AddBreak(50, "slow", new SimpleLineSymbolClass() { Color = rgb(3), Width = 1 });
            speeds.AddBreak(90, "fast", new SimpleLineSymbolClass() { Color = rgb(4), Width = 2 });
            var fill = new SimpleRendererClass() { Symbol = new SimpleFillSymbolClass() { Color = rgb(5), Outline = new SimpleLineSymbolClass() { Color = rgb(6), Width = 1 } } };
            // Five layers in this order; hidden is not visible and odd has a plain object as
            // renderer, so three are published: areas, roads and points.
            addLayer("points", true, esriGeometryType.esriGeometryPoint, kinds);
            addLayer("roads", true, esriGeometryType.esriGeometryPolyline, speeds);
            addLayer("areas", true, esriGeometryType.esriGeometryPolygon, fill);
            addLayer("hidden", false, esriGeometryType.esriGeometryPolygon, fill);
            addLayer("odd", true, esriGeometryType.esriGeometryPoint, new object());
        }

        public void Dispose()
        {
            // A window still open is closed on its own thread, and the thread is given up to 30 s
            // to end.
            if (ui != null && ui.IsAlive)
            {
                ControlSync.Form.Invoke(new Action(ControlSync.Form.Close));
                ui.Join(30000);
            }
            Directory.Delete(dataDir, true);
        }

        static RgbColor rgb(int red)
        {
            return new RgbColor() { Red = red, Green = 100, Blue = 200 };
        }

        /// <summary>
        /// A layer over a shapefile-like dataset (name.shp, name.dbf) in the test's folder.
        /// </summary>
        void addLayer(string name, bool visible, esriGeometryType shape, object renderer)
        {
            File.WriteAllText(Path.Combine(dataDir, name + ".shp"), "shapes of " + name);
            File.WriteAllText(Path.Combine(dataDir, name + ".dbf"), "rows of " + name);
            var fields = new FieldsClass();
            fields.AddField(new FieldClass() { Name = "KIND", Type = esriFieldType.esriFieldTypeString });
            fields.AddField(new FieldClass() { Name = "SPEED", Type = esriFieldType.esriFieldTypeDouble });
            map.AddLayer(new FeatureLayerClass()
            {
                Name = name,
                Visible = visible,
                AreaOfInterest = new EnvelopeClass() { XMin = 1, XMax = 2, YMin = 3, YMax = 4 },
                FeatureClass = new FeatureClass(new WorkspaceClass(dataDir), name, shape, fields),
                Renderer = renderer
            });
        }

        void open()
        {
            // Form left from earlier, so the wait below can tell the new window from it, as
            // ControlSync.Form is static and shared by the tests.
            var previous = ControlSync.Form;
            ui = new Thread(() =>
            {
                var host = new Form();
                // Init and ShowForm run on the new thread, which owns the window; the thread ends
                // once ShowForm returns after the window closes, as the Join calls after closing
                // rely on.
                ControlSync.Init(new HostApplication() { Document = new MxDocumentClass(map, documentId), hWnd = host.Handle.ToInt32() }, TestPaths.InstallDir);
                ControlSync.ShowForm();
            });
            // STA as Windows Forms needs; a background thread does not keep the test process alive
            // if the window hangs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Ready means a new form, its handle created so Invoke works, and the layer list
            // filled.
            waitFor(() => ControlSync.Form != previous && ControlSync.Form.IsHandleCreated && onUi(() => ((CheckedListBox)find("checkedListBoxLayers")).Items.Count > 0));
        }

        static void waitFor(Func<bool> condition)
        {
            // Checks every 100 ms and fails after 600 checks, about a minute.
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 600, "timed out");
                Thread.Sleep(100);
            }
        }

        static T onUi<T>(Func<T> f)
        {
            // Runs f on the form's thread through Control.Invoke, waits for it and casts its
            // result.
            return (T)ControlSync.Form.Invoke(f);
        }

        static Control find(string name)
        {
            // Searches child controls recursively by name; indexing throws if no control has that
            // name.
            return ControlSync.Form.Controls.Find(name, true)[0];
        }

        static void set(string name, string text)
        {
            onUi(() => find(name).Text = text);
        }

        static void check(string name, bool on)
        {
            onUi(() => ((CheckBox)find(name)).Checked = on);
        }

        static void click(string name)
        {
            // Returns true only because onUi takes a Func.
            onUi(() => { ((Button)find(name)).PerformClick(); return true; });
        }

        static List<string> log()
        {
            // Each row is its sub-item texts joined with |, such as Checking user
            // credentials|Done|Hello, tester!, the form the assertions compare.
            return onUi(() => ControlSync.Form.LogView.Items.Cast<ListViewItem>().Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList());
        }

        static void logIn(string password = "secret")
        {
            set("textBoxUsername", "tester");
            set("textBoxPassword", password);
            // Clearing the log first makes the wait below see this login's answer, not one from an
            // earlier login.
            ControlSync.Form.ClearLog();
            click("buttonLogin");
            // Done when either answer is logged and the login button is enabled again.
            waitFor(() => log().Any(row => row.Contains("Hello, tester!") || row.Contains("Invalid user credentials.")) && onUi(() => find("buttonLogin").Enabled));
        }

        static void publish()
        {
            click("buttonPublish");
            // Publishing is over once the form's state is back to Nothing, whether it ended done,
            // failed or aborted.
            waitFor(() => ControlSync.Form.State == ControlSync.FormSyncState.Nothing);
        }

        RegistryKey documentKey
        {
            get { return Registry.CurrentUser.OpenSubKey(UserKey + @"\doc:" + documentId); }
        }

        static WebClient client
        {
            get
            {
                var client = new WebClient();
                // Each use makes a new WebClient with the key stored in the registry at that
                // moment.
                client.Headers.Set("API-Key", (string)Registry.CurrentUser.OpenSubKey(UserKey).GetValue("ApiKey"));
                return client;
            }
        }

        static JToken api(string path)
        {
            // Parses the JSON body; a status other than success makes DownloadString throw a
            // WebException.
            return JToken.Parse(client.DownloadString("https://api.velvonix.com/1/" + path));
        }

        static List<string> layerNames(int mapId)
        {
            // Names of the map's layers in the order the server gives them, which is by id.
            return api("maps/" + mapId + "/layers")["data"].Select(layer => (string)layer["name"]).ToList();
        }

        [Fact]
        public void OpeningListsTheFeatureLayersWithTheVisibleOnesChecked()
        {
            // Another document's doc: key is made next to this one's, which holds map id 7.
            Registry.CurrentUser.CreateSubKey(UserKey + @"\doc:" + Guid.NewGuid());
            Registry.CurrentUser.CreateSubKey(UserKey + @"\doc:" + documentId).SetValue("Published Map ID", 7);
            open();
            var list = (CheckedListBox)find("checkedListBoxLayers");
            Assert.Equal(new[] { "points", "roads", "areas", "hidden", "odd" }, onUi(() => list.Items.Cast<object>().Select(item => item.ToString()).ToArray()));
            // hidden is listed but left unchecked.
            Assert.Equal(new[] { "points", "roads", "areas", "odd" }, onUi(() => list.CheckedItems.Cast<object>().Select(item => item.ToString()).ToArray()));
            Assert.True(onUi(() => find("buttonPublish").Enabled));

            // Closing clears empty user keys, but not one holding a published map.
            onUi(() => { ControlSync.Form.Close(); return true; });
            Assert.True(ui.Join(30000));
            Assert.Equal(7, documentKey.GetValue("Published Map ID"));
        }

        [Fact]
        public void AWindowThatCannotOpenShowsTheErrorAndReturns()
        {
            // Init sees a working host; Closed is set before ShowForm, so hWnd throws from then
            // on.
            var host = new ClosingHostApplication() { Document = new MxDocumentClass(map, documentId) };
            var shown = new Thread(() =>
            {
                ControlSync.Init(host, TestPaths.InstallDir);
                host.Closed = true;
                ControlSync.ShowForm();
            });
            shown.SetApartmentState(ApartmentState.STA);
            shown.IsBackground = true;
            shown.Start();
            Form message = null;
            // The error shows as a visible form that is not a MainForm; closing it must let the
            // thread end.
            waitFor(() => (message = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is MainForm) && form.Visible)) != null);
            message.Invoke(new Action(message.Close));
            Assert.True(shown.Join(30000));
        }

        [Fact]
        public void LogInStoresTheKeyAndBadCredentialsClearIt()
        {
            open();
            logIn();
            Assert.Contains("Checking user credentials|Done|Hello, tester!", log());
            Assert.True(onUi(() => find("groupBoxOptions").Visible));
            var user = Registry.CurrentUser.OpenSubKey(UserKey);
            string key = (string)user.GetValue("ApiKey");
            Assert.NotEmpty(key);
            Assert.NotEmpty((string)user.GetValue("ApiKeyId"));

            publish();
            logIn("wrong");
            Assert.Contains("Checking user credentials|Error|Invalid user credentials.", log());
            // A failed login leaves ApiKey empty, and the old key is refused with 403, which the
            // server answers for a key it no longer holds.
            Assert.Equal("", Registry.CurrentUser.OpenSubKey(UserKey).GetValue("ApiKey"));
            var refused = Assert.Throws<WebException>(() => new WebClient() { Headers = { { "API-Key", key } } }.DownloadString("https://api.velvonix.com/1/users/current.json"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
        }

        [Fact]
        public void PublishCreatesTheMapWithItsDataSymbolsAndStyledLayers()
        {
            open();
            logIn();
            // A public map is sent with visibility t and an anonymous permission, checked below.
            check("checkBoxPublic", true);
            publish();

            int mapId = (int)documentKey.GetValue("Published Map ID");
            // The URL joins the editor host, the map id and the map name with its space kept.
            string url = "https://editor.velvonix.com/map/" + mapId + "/Test Map";
            Assert.Equal(url, documentKey.GetValue("Published Map URL"));
            Assert.Equal(url, onUi(() => find("linkLabelMapUrl").Text));
            Assert.Contains("Layer odd left out|Warning|Unsupported geo feature layer renderer.", log());
            var published = api("maps/" + mapId);
            Assert.Equal("Test Map", (string)published["name"]);
            Assert.Equal("t", (string)published["visibility"]);
            Assert.Contains("anonymous", published.ToString());

            var layers = api("maps/" + mapId + "/layers")["data"];
            Assert.Equal(new[] { "areas", "roads by SPEED / LENGTH", "points by KIND" }, layers.Select(layer => (string)layer["name"]));
            // Uploads land in a folder named by the MD5 hex of the user id, as the server stores
            // them; each layer's path is JSON whose src is relative to that folder.
            string userFolder = Path.Combine(TestPaths.Storage, md5((string)api("users/current.json")["id"]));
            foreach (var layer in layers)
                Assert.True(File.Exists(userFolder + (string)JToken.Parse((string)layer["path"])["src"]));
            // Layers come back in id order: areas, roads, points, so index 2 is points, whose
            // style is a JSON string.
            var points = JArray.Parse((string)layers[2]["style"]);
            Assert.Equal(3, points.Count);
            Assert.Equal("KIND = 'a'", (string)points[0]["whereExpr"]);
            Assert.Equal("box", (string)points[0]["shape"]);
            Assert.Equal("circle", (string)points[2]["shape"]);
            // The picture marker for b has its icon uploaded; dir is relative to the storage root.
            Assert.True(File.Exists(TestPaths.Storage + (string)points[1]["dir"] + "/" + (string)points[1]["icon"]));
        }

        static string md5(string text)
        {
            // Lower-case hex of the MD5, matching the server's folder names.
            return string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void PublishWithoutUploadsOrSpatialReferenceStillCreatesTheLayers()
        {
            // A projected reference with no factory code, which yields the Unknown projection
            // warning.
            map.SpatialReference = new ProjectedCoordinateSystemClass();
            open();
            logIn();
            check("checkBoxUploadData", false);
            check("checkBoxUploadSymbols", false);
            publish();

            int mapId = (int)documentKey.GetValue("Published Map ID");
            Assert.Contains("Unknown projection.|Warning|Please define spatial reference for this map.", log());
            Assert.Equal(3, layerNames(mapId).Count);
            // With uploads turned off, no Test_Map_ folder for the map is made in the user's
            // storage.
            Assert.False(Directory.Exists(Path.Combine(TestPaths.Storage, md5((string)api("users/current.json")["id"]), "Test_Map_" + mapId)));
        }

        [Fact]
        public void UpdateReplacesTheLayersOfThePublishedMapOrFallsBackToANewOne()
        {
            open();
            logIn();
            publish();
            int mapId = (int)documentKey.GetValue("Published Map ID");
            var before = api("maps/" + mapId + "/layers")["data"].Select(layer => (int)layer["id"]).ToList();

            logIn();
            // Logging in again on a document with a published map has updating that map checked.
            Assert.True(onUi(() => ((CheckBox)find("checkBoxUpdateExisting")).Checked));
            publish();
            Assert.Equal(mapId, (int)documentKey.GetValue("Published Map ID"));
            var after = api("maps/" + mapId + "/layers")["data"].Select(layer => (int)layer["id"]).ToList();
            Assert.Equal(3, after.Count);
            // Every old layer is replaced: three layers with none of the earlier ids.
            Assert.Empty(after.Intersect(before));
            Assert.Contains("Updating existing map|Done|Map successfully updated.", log());

            // The map is deleted on the server; GetMapResourceId answers -1 for it, and the next
            // update falls back to creating a new map.
            client.UploadString("https://api.velvonix.com/1/maps/" + mapId, "DELETE", "");
            Assert.Equal(-1, new GcRest(Persistence.CurrentUserApiKey).GetMapResourceId(mapId));
            publish();
            Assert.Contains("Updating existing map|Error|Cannot update map. Trying to create new one.", log());
            Assert.NotEqual(mapId, (int)documentKey.GetValue("Published Map ID"));
        }

        [Fact]
        public void AKeyRevokedWhilePublishingFailsTheUploadsAndLeavesTheMapUnstored()
        {
            open();
            logIn();
            // The key is deleted as soon as the data upload starts, so that stage and the later
            // calls are refused.
            ControlSync.TaskEventHandler revoke = e =>
            {
                if (e.Type == ControlSync.TaskEventType.Start && e.Task.Name == "Publishing data")
                    GcRest.DeleteApiKey(Persistence.CurrentUserApiKeyId, Persistence.CurrentUserApiKey);
            };
            ControlSync.TaskEvent += revoke;
            try
            {
                publish();
            }
            finally
            {
                ControlSync.TaskEvent -= revoke;
            }
            Assert.Contains(log(), row => row.StartsWith("Publishing data|Error|"));
            Assert.Contains(log(), row => row.StartsWith("Uploading symbols|Error|"));
            Assert.Contains("Finishing the map|Error|Cannot update map.", log());
            // A run that failed stores no map id and shows no map link.
            Assert.Null(documentKey.GetValue("Published Map ID"));
            Assert.False(onUi(() => find("linkLabelMapUrl").Visible));
        }

        [Fact]
        public void ALayerWhoseExportFailedIsWrittenWhenPackedAgain()
        {
            open();
            // With DummyExport off, packing uses the layer's files; with them deleted, it returns
            // null.
            DataExporter.DummyExport = false;
            var points = (IFeatureLayer)map.get_Layer(0);
            File.Delete(Path.Combine(dataDir, "points.shp"));
            File.Delete(Path.Combine(dataDir, "points.dbf"));
            Assert.Null(DataExporter.PackFeatureLayer(points, DataExporter.ExportTo.ShapefileGP));

            // Recreates points.shp and points.dbf and adds a second layer, which goes unused;
            // packing the first layer again writes its file beside CompressedShapefile.
            addLayer("points", true, esriGeometryType.esriGeometryPoint, null);
            string name = DataExporter.PackFeatureLayer(points, DataExporter.ExportTo.ShapefileGP);
            Assert.True(File.Exists(Path.Combine(Path.ChangeExtension(DataExporter.CompressedShapefile, null), name)));
        }

        [Fact]
        public void AbortStopsBetweenStagesAndClosingWhilePublishingClosesTheWindow()
        {
            open();
            logIn();
            ControlSync.TaskEventHandler abort = e =>
            {
                // Clicks Abort on the form's thread as the Processing layers stage starts; the run
                // must stop before Creating VelvoNix layers.
                if (e.Type == ControlSync.TaskEventType.Start && e.Task.Name == "Processing layers")
                    ControlSync.Form.Invoke(new Action(() => ((Button)find("buttonAbort")).PerformClick()));
            };
            ControlSync.TaskEvent += abort;
            try
            {
                publish();
            }
            finally
            {
                ControlSync.TaskEvent -= abort;
            }
            Assert.Contains("Publishing|Canceled|Publishing was cancelled.", log());
            Assert.True(onUi(() => find("buttonPublish").Enabled && !find("buttonAbort").Enabled));
            Assert.DoesNotContain(log(), row => row.StartsWith("Creating VelvoNix layers"));

            ControlSync.TaskEventHandler close = e =>
            {
                if (e.Type == ControlSync.TaskEventType.Start && e.Task.Name == "Processing layers")
                    ControlSync.Form.Invoke(new Action(ControlSync.Form.Close));
            };
            ControlSync.TaskEvent += close;
            try
            {
                click("buttonPublish");
                Assert.True(ui.Join(30000));
            }
            finally
            {
                ControlSync.TaskEvent -= close;
            }
        }

        [Fact]
        public void UpdateButtonShowsForAnotherVersionAndRunsTheUpdater()
        {
            // A host application with no window, loaded through the registered loader.
            var app = new MxApplication(new MxDocumentClass(map, documentId));
            Host.Register(Path.Combine(TestPaths.InstallDir, "PublishToVelvoNixAddInLoader.dll"));
            Host.Load(app);
            // The loader hands the add-in the folder it is installed in, in the form it computed.
            string installFolder = (string)app.Extensions.Single().GetType().GetField("dllPath").GetValue(null);
            ControlSync.SetAppPath(installFolder);
            string installed = Path.Combine(installFolder, "PublishToVelvoNix.dll");
            byte[] addIn = File.ReadAllBytes(installed);
            string version = Path.Combine(TestPaths.Site, "version");
            Directory.CreateDirectory(Path.Combine(TestPaths.Site, "0.0.0.1"));
            File.WriteAllText(Path.Combine(TestPaths.Site, "0.0.0.1", "PublishToVelvoNix10.2.dll"), "new add-in");
            File.WriteAllText(Path.Combine(TestPaths.Site, "0.0.0.1", "filelist"), "");
            try
            {
                // The site's version equals the add-in's own assembly version, so no update button
                // appears within two seconds.
                File.WriteAllText(version, typeof(ControlSync).Assembly.GetName().Version.ToString());
                open();
                Thread.Sleep(2000);
                Assert.False(onUi(() => find("buttonUpdate").Visible));
                onUi(() => { ControlSync.Form.Close(); return true; });
                Assert.True(ui.Join(30000));

                // A different version on the site shows the update button.
                File.WriteAllText(version, "0.0.0.1");
                open();
                waitFor(() => onUi(() => find("buttonUpdate").Visible));
                click("buttonUpdate");
                waitFor(() => log().Any(row => row.StartsWith("Updating the add-in")));
                Assert.Contains("Updating the add-in|Done|The add-in was updated. Restart ArcMap to use it.", log());
                // The updater put the site's PublishToVelvoNix10.2.dll in place of the installed
                // DLL.
                Assert.Equal("new add-in", File.ReadAllText(installed));

                // An updater that cannot be started fails the update and gives the window back.
                string updater = Path.Combine(Path.GetDirectoryName(typeof(ControlSync).Assembly.Location), "AutoUpdate.exe");
                File.Move(updater, updater + ".off");
                try
                {
                    click("buttonUpdate");
                    waitFor(() => log().Contains("Updating the add-in|Error|The update failed."));
                    Assert.True(onUi(() => find("buttonUpdate").Enabled));
                }
                finally
                {
                    File.Move(updater + ".off", updater);
                }
            }
            finally
            {
                // Puts the installed DLL back, shuts the loaded extensions down and removes the
                // site files this test wrote.
                File.WriteAllBytes(installed, addIn);
                app.Extensions.ForEach(extension => extension.Shutdown());
                File.Delete(version);
                Directory.Delete(Path.Combine(TestPaths.Site, "0.0.0.1"), true);
            }
        }
    }
}
