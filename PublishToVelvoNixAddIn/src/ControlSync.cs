/*
 * Drives the publishing dialog and its background work. Init stores the ArcMap application and
 * creates the AutoResetEvent; ShowForm starts processingLoop on its own thread and then shows the
 * modal form. The form sets its State and signals, and the loop dispatches login, publishing,
 * abort, update or close for each wake-up. ProcessMap logs in, creates or updates the remote map,
 * exports and uploads data and symbols, creates layers and finishes the map. Each step is reported
 * as a PublishTask through TaskEvent, and the overall outcome goes through ProcessingEvent. Tasks
 * mirrors those tasks into the form's log list, invoking on the UI thread when needed.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using Newtonsoft.Json;

using ESRI.ArcGIS;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.GeoDatabaseUI;

namespace PublishToVelvoNixAddIn
{
    public static class ControlSync
    {
        /// <summary>
        /// Nothing and RedrawApplication have no case in processingLoop, so a signal carrying them
        /// just lets the loop wait again.
        /// </summary>
        public enum FormSyncState
        {
            Nothing,
            PopulateLayerList,
            StartProcessing,
            Abort,
            EndProcessing,
            Close,
            RedrawApplication,
            AbortAndClose,
            Update,
            Login,
            Error
        }

		/// <summary>
		/// Each Set releases exactly one WaitOne in processingLoop and then resets, so every state
		/// change needs its own Set. It is created in Init, so Init must run before ShowForm.
		/// </summary>
		public static AutoResetEvent Signal;
		public static MainForm Form { get; private set; }

        public class ProcessingEventArgs : EventArgs
        {
            public ProcessingEventType Type { get; set; }
            public string Message { get; set; }
        }

        public enum ProcessingEventType
        {
            Start,
            Error,
            End,
            Abort
        };

        public static class Tasks
        {
            private class TaskAndLogItem
            {
                public PublishTask Task { get; set; }
                public ListViewItem LogItem { get; set; }
                /// <summary>
                /// The row position, taken as the list's Count before the row is added; the first
                /// task in an empty log gets 0.
                /// </summary>
                public int? LogIndex { get; set; }
            }

            /// <summary>
            /// Keyed by PublishTask.Id; Dictionary.Add throws on a repeated id, which Update avoids
            /// by checking the key first.
            /// </summary>
            private static Dictionary<Guid, TaskAndLogItem> tasks = new Dictionary<Guid, TaskAndLogItem>();

            public static void Add(PublishTask task)
            {
                var taskAndLog = new TaskAndLogItem()
                {
                    Task = task,
                    LogItem = getListViewItem(task),
                    LogIndex = ControlSync.Form.LogView.Items.Count
                };
                tasks.Add(task.Id, taskAndLog);
                // Off the UI thread, both the row insert and the selection go through Invoke.
                // Items.Add is wrapped in a Func because it returns the added item.
                if (ControlSync.Form.LogView.InvokeRequired)
                {
                    ControlSync.Form.LogView.Invoke(new Func<ListViewItem, ListViewItem>(ControlSync.Form.LogView.Items.Add), taskAndLog.LogItem);
                    ControlSync.Form.Invoke(new Action<ListViewItem>(ControlSync.Form.ensureVisibleAndSelectItem), taskAndLog.LogItem);
                }
                else
                {
                    ControlSync.Form.LogView.Items.Add(taskAndLog.LogItem);
                    ControlSync.Form.ensureVisibleAndSelectItem(taskAndLog.LogItem);
                }
            }

            /// <summary>
            /// A known id rewrites the row at its stored index, which relies on rows keeping the
            /// positions they had when added; an unknown id becomes a new row.
            /// </summary>
            public static void Update(PublishTask task)
            {
                if (tasks.Keys.Contains(task.Id))
                {
                    var taskAndLog = tasks[task.Id];
                    int logIdx = taskAndLog.LogIndex.Value;
                    if (ControlSync.Form.LogView.InvokeRequired)
                    {
                        ControlSync.Form.Invoke(new Action<int, PublishTask>(ControlSync.Form.updateListViewItem), logIdx, task);
                    }
                    else
                    {
                        ControlSync.Form.updateListViewItem(logIdx, task);
                    }
                }
                else
                {
                    Add(task);
                }
            }

            private static ListViewItem getListViewItem(PublishTask task)
            {
                // Columns are name, status description and message, in that order.
                return new ListViewItem(new string[] { task.Name, task.Status.GetDescription(), task.Message });
            }
        }

        public delegate void ProcessingEventHandler(ProcessingEventArgs e);
        /// <summary>
        /// Raised on whichever thread calls the raise helpers, mostly the processing thread, so
        /// handlers touching controls must marshal themselves.
        /// </summary>
        public static ProcessingEventHandler ProcessingEvent;

        public class TaskEventArgs : EventArgs
        {
            public TaskEventType Type { get; set; }
            public PublishTask Task { get; set; }
            public string Message { get; set; }
            public object Status { get; set; }
        }

        public enum TaskEventType
        {
            Start,
            Progress,
            Error,
            End,
            Warning
        };

        public delegate void TaskEventHandler(TaskEventArgs e);
        public static TaskEventHandler TaskEvent;

		public static string dllPath { get; private set; }

        /// <summary>
        /// Set by LogIn. ProcessMap, updateMap, createMap and createLayer all call through it, so
        /// they need a successful LogIn first.
        /// </summary>
        private static GcRest rest;
        private static string userHash;
        /// <summary>
        /// Remote id of the map being published, taken from the stored id or from createMap.
        /// </summary>
        private static int? mapId;
        /// <summary>
        /// Remote folder for this map's uploads, also handed to Symbology and used in layer source
        /// paths.
        /// </summary>
        private static string resourceFolder;
		/// <summary>
		/// Working directory handed to the updater process; empty until SetAppPath is called.
		/// </summary>
		private static string pathOrigin = "";
		private static Thread updateThread = null;

        public static void Init(IApplication application, string path)
        {
            // The application must be set before ArcMapApplication.Init, which reads it.
            ArcMap.Application = application;
            ArcMap.Application.CurrentTool = null;
            
            dllPath = path;

            ArcMapApplication.Init();

            Signal = new AutoResetEvent(false);
        }

        public static Bitmap GetIcon(string type)
        {
            switch (type)
            {
                case "main":
                    return Properties.Resources.cloud_publish_16_color_bicubic_sharper;
                case "browser":
                    return Properties.Resources.open_browser_16;
                case "help":
                    return Properties.Resources.question_16;
                default:
                    return null;
            }
        }

        public static void CleanUp()
        {
			// A thread not in the Running state is joined, while one still running is aborted.
			if (updateThread != null)
			{
				if (updateThread.ThreadState != System.Threading.ThreadState.Running)
					updateThread.Join();
				else
					updateThread.Abort();
			}
        }

        public static object GetInfo()
        {
            return new Hashtable()
            {
                {"product_name", "VelvoNix Publisher"},
                {"name", "VelvoNix"},
                {"command_caption", "VelvoNix Publisher"},
                {"command_name", "VelvoNix_Publisher"},
                {"category", "VelvoNix Publisher"},
                {"message", "VelvoNix Publisher."},
                {"description", "VelvoNix Publisher enables you to easily publish your data and maps to the VelvoNix™ service"},
                {"command_browser", "Open VelvoNix in your browser"},
                {"command_help", "VelvoNix Publisher Help"}
            };
        }

		public static void SetAppPath(string path)
		{
			pathOrigin = path;
		}

        /// <summary>
        /// The loop thread gets a culture with '.' as decimal separator because updateMap and
        /// createMap format extents into JSON text on that thread. For example, 1234.5 becomes
        /// "1234.5", not "1234,5".
        /// </summary>
        public static void ShowForm()
        {
            Thread loop = new Thread(processingLoop);
            var cultureClone = new CultureInfo(loop.CurrentCulture.Name);
            cultureClone.NumberFormat.NumberDecimalSeparator = ".";
            cultureClone.NumberFormat.NumberGroupSeparator = ",";
            loop.CurrentCulture = cultureClone;

            loop.Priority = ThreadPriority.Normal;
            loop.Start();

            // ShowDialog blocks until the form closes, and Join then waits for the loop to end
            // before user keys are cleaned up. A form that failed to come up never signals the
            // loop, so the loop is aborted instead.
            if (!displayForm())
                loop.Abort();

            loop.Join();

            Persistence.ClearEmptyUserKeys();
        }

        /// <summary>
        /// The Shown handler starts the update check only once the form is on screen. The dialog is
        /// modal and owned by the ArcMap main window. Any exception is shown in a message box, the
        /// form is closed if it was built, and false is returned.
        /// </summary>
        private static bool displayForm()
        {
            try
            {
                Form = new MainForm();
                Form.Shown += (sender, e) => { updateThread = new Thread(checkAndUpdate); updateThread.Start(); };
                Form.ReadyToPopulateLayers();
				Form.ShowDialog(new WindowWrapper((IntPtr)ArcMap.Application.hWnd));
				return true;
            }
            catch (Exception e)
            {
				MessageBox.Show(string.Format("An error has occured: \n{0}", e.Message));
				if (Form != null)
					Form.Close();
				return false;
			}
		}

		static private void checkAndUpdate()
		{
			Updater.checkAndUpdate();
		}

        /// <summary>
        /// mapUrl persists across iterations, so EndProcessing shows the URL from the latest
        /// StartProcessing, which is null if that run failed or was aborted. Only Close and
        /// AbortAndClose end the loop, after which the form is closed.
        /// </summary>
        private static void processingLoop()
        {
            bool loop = true;
            string mapUrl = null;
            while (loop)
            {
                Signal.WaitOne();
                switch (Form.State)
                {
                    case FormSyncState.PopulateLayerList:
                        Form.Layers.Populate();
                        break;
                    case FormSyncState.StartProcessing:
                        Form.SetActiveElementsEnabled(false, true);
                        Form.ClearLog();
                        // ProcessMap runs on this thread, so an abort during publishing is seen by
                        // its isAborted checks. The signal that carried it stays set and is
                        // consumed on the next WaitOne, which then runs the Abort case.
                        mapUrl = ProcessMap();
                        break;
                    case FormSyncState.Login:
                        Form.SetActiveElementsEnabled(false, false);
                        Form.ClearLog();
                        // LogIn(null) builds options from the form and browser session. The
                        // logged-in group is shown only on success, while controls are re-enabled
                        // and map info loaded either way.
                        if (LogIn(null))
                            Form.Invoke(new Action(Form.ShowLoggedInGroup));
                        Form.SetActiveElementsEnabled(true, false);
                        Form.InitMapInfo();
                        break;
                    case FormSyncState.Abort:
                        AbortProcessing();
                        Form.Reset();
                        break;
                    case FormSyncState.AbortAndClose:
                        {
                            AbortProcessing();
                            loop = false;
                        }
                        break;
                    case FormSyncState.EndProcessing:
                        Form.ShowMapUrl(mapUrl);
                        Form.Reset();
                        break;
                    case FormSyncState.Error:
                        Form.Reset();
                        break;
                    case FormSyncState.Update:
                        doUpdate();
                        break;
					case FormSyncState.Close:
						loop = false;
						break;
				}
            }
			Form.CloseMe();
        }

		/// <summary>
		/// On Windows major version 6 or later the updater is started elevated. The thread waits
		/// for the updater to exit and passes its exit code to the form, or the error code when
		/// it cannot be started.
		/// </summary>
		private static void doUpdate()
		{
			Form.SetActiveElementsEnabled(false, false);
			// Folder of the add-in assembly with a trailing backslash, so the updater file name
			// can be appended directly.
			string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
			ProcessStartInfo scriptInfo = new ProcessStartInfo();
			if (Environment.OSVersion.Version.Major >= 6)
				scriptInfo.Verb = "runas";
			scriptInfo.WindowStyle = ProcessWindowStyle.Normal;
			// The runas verb takes effect only with shell execute.
			scriptInfo.UseShellExecute = true;
			scriptInfo.FileName = dir + "AutoUpdate.exe";
			scriptInfo.Arguments = ArcMapApplication.ShortVersion;
			scriptInfo.WorkingDirectory = pathOrigin;
			Process updaterScript;
			try
			{
				updaterScript = Process.Start(scriptInfo);
			}
			catch (System.ComponentModel.Win32Exception e)
			{
				// The updater did not start, for example because the elevation prompt was
				// declined, so the update is reported as failed.
				Form.Invoke(new Action<int>(Form.FinishUpdate), e.NativeErrorCode);
				return;
			}
			// The loop thread blocks here until the updater exits, so no other state is handled
			// meanwhile.
			updaterScript.WaitForExit();
			Form.Invoke(new Action<int>(Form.FinishUpdate), updaterScript.ExitCode);
		}
        
        /// <summary>
        /// Combines the stored API key, key id and last published map id with the form's
        /// credentials and checkboxes. Session is null, so without a stored key getRest creates one
        /// from username and password.
        /// </summary>
        private static Options getOptions()
        {
            return new Options()
            {
                ApiKey = Persistence.CurrentUserApiKey,
                ApiKeyId = Persistence.CurrentUserApiKeyId,
                Username = Form.Username,
                Password = Form.Password,
                UpdateExisting = Form.UpdateExisting,
                UploadSymbols = Form.UploadSymbols,
                UploadData = Form.UploadData,
                MapID = Persistence.PublishedMapId,
                Session = null
            };
        }

		/// <summary>
		/// ApiKey is left empty, so getRest always creates a new key, using the browser session
		/// when there is one.
		/// </summary>
		private static Options getLoginOptions()
		{
			return new Options()
			{
				Username = Form.Username,
				Password = Form.Password,
				Session = WebBrowser.session
			};
		}

        private static void raiseProcessingEvent(ProcessingEventType type, string message = "")
        {
            if (ProcessingEvent != null)
                ProcessingEvent(new ProcessingEventArgs()
                {
                    Type = type,
                    Message = message
                });
        }

        /// <summary>
        /// This overload sends a message and status without a task. The other sends the task
        /// itself.
        /// </summary>
        private static void raiseTaskEvent(TaskEventType type, string message = "", Object status = null)
        {
            if (TaskEvent != null)
                TaskEvent(new TaskEventArgs()
                {
                    Type = type,
                    Message = message,
                    Status = status
                });
        }

        private static void raiseTaskEvent(TaskEventType type, PublishTask task)
        {
            if (TaskEvent != null)
            {
                TaskEvent(new TaskEventArgs()
                {
                    Type = type,
                    Task = task
                });
                // hack :( wait for task gui to refresh :(
                Thread.Sleep(1);
            }
        }

		/// <summary>
		/// Only raises the Abort event. Publishing actually stops through isAborted reading
		/// Form.State.
		/// </summary>
		public static void AbortProcessing(string message = "")
		{
			raiseProcessingEvent(ProcessingEventType.Abort, message);
		}

		/// <summary>
		/// On failure the last username is cleared, any stored key is deleted on the server by its
		/// id, and the stored key is forgotten. On success the server's user name and the options'
		/// key and key id are stored.
		/// </summary>
		public static bool LogIn(Options options)
		{
			if (options == null)
				options = getLoginOptions();

			var task = new PublishTask()
			{
				Name = "Checking user credentials",
				Status = PublishTask.PublishTaskStatus.InProgress
			};
			raiseTaskEvent(TaskEventType.Start, task);

			// Recorded before the check so it reflects the attempt; cleared again if the
			// credentials fail.
			Persistence.LastUsername = options.Username;

			rest = getRest(options);
			if (rest == null)
			{
				task.Status = PublishTask.PublishTaskStatus.Error;
				task.Message = "Invalid user credentials.";
				raiseTaskEvent(TaskEventType.Error, task);
				raiseProcessingEvent(ProcessingEventType.Error, "Invalid user credentials.");

				Persistence.LastUsername = null;
				if (!String.IsNullOrEmpty(Persistence.CurrentUserApiKeyId))
					GcRest.DeleteApiKey(Persistence.CurrentUserApiKeyId, Persistence.CurrentUserApiKey);
				Persistence.CurrentUserApiKeyId = null;
				Persistence.CurrentUserApiKey = null;
				return false;
			}

			userHash = rest.UserHash;
			task.Status = PublishTask.PublishTaskStatus.Done;
			task.Message = String.Format("Hello, {0}!", rest.UserName);
			raiseTaskEvent(TaskEventType.End, task);

			Persistence.CurrentUsername = rest.UserName;
			Persistence.LastUsername = rest.UserName;
			Persistence.CurrentUserApiKey = options.ApiKey;
			Persistence.CurrentUserApiKeyId = options.ApiKeyId;
			return true;
		}

        /// <summary>
        /// Returns the map URL, or null after a login failure, an abort, a failed map creation or a
        /// failed final update. Aborts are checked only between stages, so a stage already started
        /// runs to its end.
        /// </summary>
        public static string ProcessMap()
        {
            var options = getOptions();

			if (!LogIn(options))
				return null;

            if (isAborted())
            {
                return null;
            }
			
            var createNewMap = true;
			PublishTask task;

			List<object> layerList;

			// An existing map is used only when an id is stored. It is first renamed with the
			// unfinished suffix and hidden ("f"), then its layers are deleted. If either step
			// fails, control falls through to creating a new map.
			if (options.UpdateExisting)
			{
				if (options.MapID != null)
				{
					task = new PublishTask()
					{
						Name = "Updating existing map",
						Status = PublishTask.PublishTaskStatus.InProgress
					};
					raiseTaskEvent(TaskEventType.Start, task);
					mapId = options.MapID;
					if (updateMap(mapId.Value, "f", " (unfinished)") && rest.DeleteMapLayers(mapId.Value) > -1)
					{
						createNewMap = false;
						task.Status = PublishTask.PublishTaskStatus.Done;
						task.Message = "Map successfully updated.";
						raiseTaskEvent(TaskEventType.End, task);
					}
					else
					{
						task.Status = PublishTask.PublishTaskStatus.Error;
						task.Message = "Cannot update map. Trying to create new one.";
						raiseTaskEvent(TaskEventType.Error, task);
					}
				}
			}

            if (createNewMap)
            {
				task = new PublishTask()
                {
					Name = "Creating a new VelvoNix map",
					Status = PublishTask.PublishTaskStatus.InProgress
                };
                raiseTaskEvent(TaskEventType.Start, task);
                // The new map also carries the unfinished suffix until the final updateMap call
                // below.
                options.MapID = createMap(" (unfinished)");
                mapId = options.MapID;
                if (options.MapID == null)
                {
					task.Status = PublishTask.PublishTaskStatus.Error;
					task.Message = "Error creating a new map.";
					raiseTaskEvent(TaskEventType.Error, task);
					raiseProcessingEvent(ProcessingEventType.Error, "Error creating a new map.");
                    return null;
                }
				task.Status = PublishTask.PublishTaskStatus.Done;
				task.Message = String.Format("Map {0} created.", ArcMapApplication.Map.Name);
				raiseTaskEvent(TaskEventType.End, task);
            }

            if (isAborted())
            {
                return null;
            }
            
            resourceFolder = String.Format("{0}_{1}", ArcMapApplication.Map.Name, mapId);
            // Every non-word character is replaced by "_" one for one. For example, map "My Map"
            // with id 42 gives "My Map_42", then "My_Map_42".
            resourceFolder = new Regex("(\\W)").Replace(resourceFolder, "_");
            Symbology.CurrentMapResourceFolderName = resourceFolder;
            Symbology.CurrentUserHash = userHash == null ? rest.UserHash : userHash;

            // The export flags are set before GetLayers runs, so layer processing sees the current
            // upload choices.
            DataExporter.DummyExport = !options.UploadData;
            IconExporter.DummyExport = !options.UploadSymbols;

			task = new PublishTask()
			{
				Name = "Processing layers",
				Status = PublishTask.PublishTaskStatus.InProgress
			};
			raiseTaskEvent(TaskEventType.Start, task);

            layerList = Layers.GetLayers(ArcMapApplication.Map, ControlSync.Form.Layers, task, raiseTaskEvent) as List<object>;

			task.Message = String.Format("Processed {0} layers.", layerList.Count);
			task.Status = PublishTask.PublishTaskStatus.Done;
			raiseTaskEvent(TaskEventType.End, task);

			// Data is compressed and uploaded only when at least one layer was processed. An empty
			// compressed path marks compression as Error and reports the upload as Canceled.
			if (options.UploadData && layerList.Count > 0)
			{
				var uploadDataTask = new PublishTask()
				{
					Name = "Publishing data"
				};
				var compressDataTask = new PublishTask()
				{
					Name = "Compressing data",
					Status = PublishTask.PublishTaskStatus.InProgress
				};
				raiseTaskEvent(TaskEventType.Start, compressDataTask);
				
				var gdbPath = DataExporter.CompressedShapefile;
				if (String.IsNullOrEmpty(gdbPath))
				{
					compressDataTask.Status = PublishTask.PublishTaskStatus.Error;
					raiseTaskEvent(TaskEventType.Error, compressDataTask);

					uploadDataTask.Status = PublishTask.PublishTaskStatus.Canceled;
					raiseTaskEvent(TaskEventType.Start, uploadDataTask);
				}
				else
				{
					compressDataTask.Status = PublishTask.PublishTaskStatus.Done;
					compressDataTask.Message = String.Format("Compressed data size is {0:0.0} MB.", DataExporter.CompressedShapefileSize);
					raiseTaskEvent(TaskEventType.End, compressDataTask);

					uploadDataTask.Status = PublishTask.PublishTaskStatus.InProgress;
					raiseTaskEvent(TaskEventType.Start, uploadDataTask);

					// An upload failure marks only this task as Error; publishing continues.
					uploadDataTask.Status = rest.Upload("gdbupload", gdbPath, resourceFolder, uploadDataTask) ? PublishTask.PublishTaskStatus.Done : PublishTask.PublishTaskStatus.Error;
					raiseTaskEvent(TaskEventType.End, uploadDataTask);
				}
			}

            // Temporary export files are cleared whether or not data was uploaded.
            DataExporter.ClearTemp();

            if (isAborted())
            {
                return null;
            }

			if (options.UploadSymbols)
            {
                var icons = IconExporter.ReadyIcons;
                if (icons != null && icons.Count > 0)
                {
					var uploadIconsTask = new PublishTask()
					{
						Name = "Uploading symbols",
						Status = PublishTask.PublishTaskStatus.InProgress
					};
					raiseTaskEvent(TaskEventType.Start, uploadIconsTask);

                    var remoteDir = String.Format("{0}/{1}", resourceFolder, Symbology.SymbolUploadDirName);
                    var uploaded = true;
                    // Non-short-circuit &= means every icon is still uploaded after a failure, and
                    // the task ends as Error if any upload failed.
                    icons.ForEach((filename) =>
                        uploaded &= rest.Upload("iconupload", filename, remoteDir, uploadIconsTask));

					uploadIconsTask.Status = uploaded ? PublishTask.PublishTaskStatus.Done : PublishTask.PublishTaskStatus.Error;
					raiseTaskEvent(TaskEventType.End, uploadIconsTask);
                }
            }

            IconExporter.ClearTemp();

            if (isAborted())
            {
                return null;
            }

            layerList.Reverse();

			if (layerList.Count > 0)
            {
				var createLayersTask = new PublishTask()
				{
					Name = "Creating VelvoNix layers",
					Status = PublishTask.PublishTaskStatus.InProgress
				};
				raiseTaskEvent(TaskEventType.Start, createLayersTask);

				layerList.ForEach((layer) =>
				{
					// Failures are only reported as progress messages, so this task still ends as
					// Done.
					createLayer(layer, createLayersTask);
				});

				createLayersTask.Status = PublishTask.PublishTaskStatus.Done;
				raiseTaskEvent(TaskEventType.End, createLayersTask);
            }

			// Runs without the suffix, so it removes "(unfinished)" and applies the visibility
			// chosen in the form. When that fails, the map stays unfinished and is not stored.
			if (!updateMap(mapId.Value, Form.mapVisibility()))
			{
				raiseTaskEvent(TaskEventType.Error, new PublishTask()
				{
					Name = "Finishing the map",
					Status = PublishTask.PublishTaskStatus.Error,
					Message = "Cannot update map."
				});
				raiseProcessingEvent(ProcessingEventType.Error, "Cannot update map.");
				return null;
			}
			raiseProcessingEvent(ProcessingEventType.End);

			// For example, id 42 and map "Roads" give the editor URL followed by "/map/42/Roads".
			var mapUrl = String.Format(GcRest.EditorUrl() + "/map/{0}/{1}", options.MapID, ArcMapApplication.Map.Name);
			// Stored only when there is an id, which lets the next run with UpdateExisting reuse
			// the map.
			persistPublishedMapData(mapId, mapUrl);
			return mapUrl;
        }

        private static bool isAborted()
        {
            return ControlSync.Form.State == ControlSync.FormSyncState.Abort
				|| ControlSync.Form.State == ControlSync.FormSyncState.AbortAndClose;
        }

        /// <summary>
        /// Without a stored key, one is created from the browser session if present, otherwise from
        /// username and password. A null result or a missing "key" property yields null. The new
        /// key and id are written into options. An existing key is passed straight to the GcRest
        /// constructor.
        /// </summary>
        private static GcRest getRest(Options options)
        {
            if (String.IsNullOrEmpty(options.ApiKey))
            {
				Object key;
				if (options.Session != null)
					key = GcRest.CreateApiKey(null, null, options.Session);
				else
					key = GcRest.CreateApiKey(options.Username, options.Password);
                if (key == null)
                {
                    return null;
                }
				options.ApiKey = key.getProperty<String>("key");
				options.ApiKeyId = key.getProperty<String>("id");
                if (options.ApiKey == null)
                {
                    return null;
                }
            }
            return new GcRest(options.ApiKey);
        }

		private static void persistPublishedMapData(int? mapId, string mapUrl)
		{
			if (mapId != null)
			{
				Persistence.PublishedMapId = mapId.Value;
				Persistence.PublishedMapUrl = mapUrl;
			}
		}

        /// <summary>
        /// Any exception becomes false. With visibility "t" the map's resource id is also looked up
        /// and published publicly; an id of -1 or a failed publish gives false. The double braces
        /// escape literal braces, so xmin 0, xmax 10, ymin -5, ymax 5 give
        /// {"xmin":0,"xmax":10,"ymin":-5,"ymax":5}.
        /// </summary>
        private static bool updateMap(int mapId, string visibility = "f", string nameSuffix = "")
        {
            var fullExtent = ArcMapApplication.MxDocument.ActiveView.FullExtent;
            try
            {
                var result = rest.UpdateMap(new
                {
                    name = ArcMapApplication.Map.Name + nameSuffix,
                    canvasExtent = String.Format("{{\"xmin\":{0},\"xmax\":{1},\"ymin\":{2},\"ymax\":{3}}}", fullExtent.XMin, fullExtent.XMax, fullExtent.YMin, fullExtent.YMax),
                    canvasExtentText = ArcMapApplication.Map.Description,
                    projection = esriToProj4(ArcMapApplication.Map.SpatialReference.FactoryCode),
                    projectionText = Util.convertUnit(ArcMapApplication.Map.MapUnits),
                    visibility = visibility
                }, mapId);

                if (result && visibility == "t")
                {
					int resourceId = rest.GetMapResourceId(mapId);
					if (resourceId > -1)
					{
						result = rest.PublishToPublic(resourceId);
					}
					else
					{
						result = false;
					}
                }
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the id from the out parameter only when CreateMap reports success, otherwise
        /// null.
        /// </summary>
        private static int? createMap(string nameSuffix = "")
        {
            var fullExtent = ArcMapApplication.MxDocument.ActiveView.FullExtent;
            int mapId;
            var result = rest.CreateMap(
                new
                {
                    name = ArcMapApplication.Map.Name + nameSuffix,
                    canvasExtent = String.Format("{{\"xmin\":{0},\"xmax\":{1},\"ymin\":{2},\"ymax\":{3}}}", fullExtent.XMin, fullExtent.XMax, fullExtent.YMin, fullExtent.YMax),
                    canvasExtentText = ArcMapApplication.Map.Description,
                    projection = esriToProj4(ArcMapApplication.Map.SpatialReference.FactoryCode),
                    projectionText = Util.convertUnit(ArcMapApplication.Map.MapUnits)
                }, out mapId);
            return result ? (int?)mapId : null;
        }

		/// <summary>
		/// Class-break and unique-value layers are named after their field and normalization. For
		/// example, layer "Cities", field "POP" and Field normalization on "AREA" give "Cities by
		/// POP / AREA". Every layer is created hidden, and success or failure is only reported as
		/// progress.
		/// </summary>
		private static void createLayer(object layer, PublishTask task)
        {
			int layer_id;

			var layerBounds = layer.getProperty("bounds");
			var symbology = layer.getProperty("symbology");
			var symType = symbology.getProperty<string>("type");
			string layerName;
			if (symType == "ClassBreaks" || symType == "UniqueValue")
			{
				var normalization = symbology.getProperty("normalization");
				if (normalization == null)
				{
					layerName = String.Format("{0} by {1}", layer.getProperty("name"), symbology.getProperty("field"));
				}
				else
				{
					if (normalization.getProperty<string>("type") == "Field")
						layerName = String.Format("{0} by {1} / {2}", layer.getProperty("name"), symbology.getProperty("field"), normalization.getProperty<string>("field"));
					else if (normalization.getProperty<string>("type") == "PercentTotal")
						layerName = String.Format("{0} in % of total {1} ", layer.getProperty("name"), symbology.getProperty("field"));
					else if (normalization.getProperty<string>("type") == "Log")
						layerName = String.Format("{0} by common logarithm of {1} ", layer.getProperty("name"), symbology.getProperty("field"));
					else
						layerName = String.Format("{0} by normalized {1}", layer.getProperty("name"), symbology.getProperty("field"));
				}
			}
			else
			{
				layerName = layer.getProperty<string>("name");
			}
            var result = rest.CreateLayer(
                new
                {
                    name = layerName,
                    path = getLayerSource(layer.getProperty<string>("datasource"), resourceFolder),
                    style = GcStyles.AnalyzeSymbology(layer.getProperty<string>("geometryType"), layer.getProperty("symbology")),
                    mapId = mapId,
                    x_min = layerBounds.getProperty("x_min"),
                    x_max = layerBounds.getProperty("x_max"),
                    y_min = layerBounds.getProperty("y_min"),
                    y_max = layerBounds.getProperty("y_max"),
                    layerType = getLayerType(layer.getProperty<string>("geometryType")),
					visible = false
                }, out layer_id);
            if (result)
			{
				task.Message = String.Format("Created layer {0}.", layerName);
				raiseTaskEvent(TaskEventType.Progress, task);
			}
            else
			{
				task.Message = String.Format("Failed to create layer {0}.", layerName);
				raiseTaskEvent(TaskEventType.Progress, task);
			}
        }

        /// <summary>
        /// Only "point", "line" and "polygon" pass through; anything else becomes an empty string.
        /// </summary>
        private static string getLayerType(string geomType)
        {
            switch (geomType)
            {
                case "point":
                    return "point";
                case "line":
                    return "line";
                case "polygon":
                    return "polygon";
                default:
                    return "";
            }
        }

        /// <summary>
        /// The mapName parameter receives the resource folder. For example, "My_Map_42" with
        /// "roads.shp" gives {"type":"file","src":"/My_Map_42/roads.shp"}.
        /// </summary>
        private static string getLayerSource(string layerSource, string mapName)
        {
            return String.Format("{{\"type\":\"file\",\"src\":\"/{0}/{1}\"}}", mapName, layerSource);
        }

        /// <summary>
        /// Code 0 raises a warning and returns a null projection. Codes from 33000 up to but
        /// excluding 200000 get the esri prefix, so 40000 gives "+init=esri:40000". Other codes get
        /// the epsg prefix, so 32000 gives "+init=epsg:32000".
        /// </summary>
        private static string esriToProj4(int esriCode)
        {
            if (esriCode == 0)
            {
				raiseTaskEvent(TaskEventType.Warning, new PublishTask()
				{
					Name = "Unknown projection.",
					Status = PublishTask.PublishTaskStatus.Warning,
					Message = "Please define spatial reference for this map."
				});
				return null;
            }

            if (esriCode >= 33000 && esriCode < 200000)
                return String.Format("+init=esri:{0}", esriCode);
            else
                return String.Format("+init=epsg:{0}", esriCode);
        }
    }
}
