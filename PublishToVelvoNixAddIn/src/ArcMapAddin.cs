/*
 * Two static holders for ArcMap state. ArcMap keeps the application reference and wraps the main
 * window's enable/disable call. ArcMapApplication.Init copies the document, focus map, window
 * handle and version strings out of that reference. ArcMap.Application must therefore be set
 * before Init runs, as ControlSync.Init does.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.esriSystem;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;

using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;

namespace PublishToVelvoNixAddIn
{
	public static class ArcMapApplication
	{
		public static ESRI.ArcGIS.Framework.IApplication App { get; private set; }
		/// <summary>
		/// Built at the end of Init from the add-in assembly version, the ArcGIS version and the OS
		/// version string.
		/// </summary>
		public static string Id;
		public static string ShortVersion;
		public static string Version;
		public static string DllVersion;

		public static IMap Map { get; private set; }
		public static IMapDocument MapDocument { get; private set; }
		public static IMxDocument MxDocument { get; private set; }
		public static IUID DocumentId { get; private set; }
		public static IWin32Window Window { get; private set; }
		public static IntPtr WindowHandle { get; private set; }

		public static void Init()
		{
			App = ArcMap.Application;
			MapDocument = App.Document as ESRI.ArcGIS.Carto.IMapDocument;
			MxDocument = App.Document as ESRI.ArcGIS.ArcMapUI.IMxDocument;
			DocumentId = App.Document.ID;
			// The focus map is captured once here, so later code sees the map that had focus when
			// Init ran.
			Map = MxDocument.FocusMap;

			WindowHandle = new IntPtr(ArcMap.Application.hWnd);
			Window = NativeWindow.FromHandle(WindowHandle);

			DllVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			// Any failure reading the registry value or splitting it is swallowed, leaving Version
			// and ShortVersion unchanged (null on the first call); Id is still built. For example,
			// "10.2.1" gives ShortVersion "10.2".
			try
			{
				Version = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ESRI\\ArcGIS").GetValue("RealVersion");
				var v = Version.Split(".".ToCharArray());
				ShortVersion = v[0] + "." + v[1];
			}
			catch
			{}
			Id = "VelvoNix ArcMap Publisher v" + DllVersion + "; ArcGIS " + Version + "; " + Environment.OSVersion.VersionString;
		}
	}

	internal static class ArcMap
	{
		private static ESRI.ArcGIS.Framework.IApplication s_app;
		private static ESRI.ArcGIS.ArcMapUI.IDocumentEvents_Event s_docEvent;

		[System.Runtime.InteropServices.DllImport("User32.dll")]
		public static extern bool EnableWindow(System.IntPtr hwnd, bool bEnable);

		public static ESRI.ArcGIS.Framework.IApplication Application
		{
			get
			{
				return s_app;
			}
			set
			{
				s_app = value;
			}
		}
		public static ESRI.ArcGIS.ArcMapUI.IMxDocument Document
		{
			get
			{
				if (Application != null)
					return Application.Document as ESRI.ArcGIS.ArcMapUI.IMxDocument;
				else
					return null;
			}
		}
		public static ESRI.ArcGIS.ArcMapUI.IMxApplication ThisApplication
		{
			get
			{
				return Application as ESRI.ArcGIS.ArcMapUI.IMxApplication;
			}
		}
		public static ESRI.ArcGIS.Framework.IDockableWindowManager DockableWindowManager
		{
			get
			{
				return Application as ESRI.ArcGIS.Framework.IDockableWindowManager;
			}
		}
		public static ESRI.ArcGIS.ArcMapUI.IDocumentEvents_Event Events
		{
			get
			{
				// Each read also stores the current document's event source in s_docEvent.
				s_docEvent = Document as ESRI.ArcGIS.ArcMapUI.IDocumentEvents_Event;
				return s_docEvent;
			}
		}
		/// <summary>
		/// Disabling the main ArcMap window blocks user input to it until Enable is called with the
		/// same handle.
		/// </summary>
		public static void Disable()
		{
			EnableWindow((System.IntPtr)ArcMap.Application.hWnd, false);
		}
		public static void Enable()
		{
			EnableWindow((System.IntPtr)ArcMap.Application.hWnd, true);
		}
	}
}
