// Stand-in for the host program (ArcMap) and its installer, which can't be had here: registers COM
// classes as regasm and the ArcGIS installer do, and finds, creates and starts them by component
// category as ArcMap does at start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.esriSystem;
using Microsoft.Win32;

namespace ArcMap
{
    /// <summary>
    /// The application handed to extensions and commands: the open document, the main window's
    /// handle and the loaded extensions.
    /// </summary>
    public class MxApplication : IApplication, IMxApplication
    {
        public MxApplication(IDocument document)
        {
            Document = document;
            Extensions = new List<IExtension>();
        }

        public IDocument Document { get; private set; }
        public int hWnd { get; set; }
        public object CurrentTool { get; set; }
        public List<IExtension> Extensions { get; private set; }

        public IExtension FindExtensionByCLSID(UID extensionCLSID)
        {
            return Extensions.FirstOrDefault(e => e.GetType().GUID == new Guid((string)extensionCLSID.Value));
        }
    }

    public static class Host
    {
        private class ItemDef : IItemDef
        {
            public string ID { get; set; }
        }

        /// <summary>
        /// For each class of the assembly with a Guid, creates HKCR\CLSID\{guid}\InprocServer32
        /// and calls the class's registration function with that class key, then records the
        /// ArcGIS version under HKLM.
        /// </summary>
        public static void Register(string assemblyFile)
        {
            foreach (Type type in comClasses(assemblyFile))
            {
                Registry.ClassesRoot.CreateSubKey(classKey(type) + @"\InprocServer32").Close();
                call(type, typeof(ComRegisterFunctionAttribute));
            }
            Registry.LocalMachine.CreateSubKey(@"Software\ESRI\ArcGIS").SetValue("RealVersion", "10.2.1");
        }

        /// <summary>
        /// Calls each class's unregistration function with its class key.
        /// </summary>
        public static void Unregister(string assemblyFile)
        {
            foreach (Type type in comClasses(assemblyFile))
                call(type, typeof(ComUnregisterFunctionAttribute));
        }

        /// <summary>
        /// Creates the extensions registered under MxExtension and starts each with the
        /// application, then each toolbar registered under MxCommandBars and, in its order, the
        /// commands it names, each created with the application as its hook.
        /// </summary>
        public static Dictionary<IToolBarDef, List<ICommand>> Load(MxApplication application)
        {
            foreach (string clsid in findClasses(MxCATIDs.MxExtension))
            {
                IExtension extension = (IExtension)create(clsid);
                object initializationData = application;
                extension.Startup(ref initializationData);
                application.Extensions.Add(extension);
            }
            var toolbars = new Dictionary<IToolBarDef, List<ICommand>>();
            foreach (string clsid in findClasses(MxCATIDs.MxCommandBars))
            {
                IToolBarDef toolbar = (IToolBarDef)create(clsid);
                var commands = new List<ICommand>();
                for (int i = 0; i < toolbar.ItemCount; i++)
                {
                    IItemDef item = new ItemDef();
                    toolbar.GetItemInfo(i, item);
                    ICommand command = (ICommand)create(item.ID);
                    command.OnCreate(application);
                    commands.Add(command);
                }
                toolbars.Add(toolbar, commands);
            }
            return toolbars;
        }

        private static IEnumerable<Type> comClasses(string assemblyFile)
        {
            return Assembly.LoadFrom(assemblyFile).GetExportedTypes().Where(t => t.IsClass && Attribute.IsDefined(t, typeof(GuidAttribute)));
        }

        private static string classKey(Type type)
        {
            return @"CLSID\" + type.GUID.ToString("B").ToUpper();
        }

        private static void call(Type type, Type attribute)
        {
            MethodInfo function = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => Attribute.IsDefined(m, attribute));
            if (function != null)
                function.Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\" + classKey(type) });
        }

        private static IEnumerable<string> findClasses(string catid)
        {
            RegistryKey clsids = Registry.ClassesRoot.OpenSubKey("CLSID");
            return clsids.GetSubKeyNames().Where(clsid => clsids.OpenSubKey(clsid + @"\Implemented Categories\" + catid) != null);
        }

        /// <summary>
        /// Loads the class's assembly from the file its CodeBase names and creates the class.
        /// </summary>
        private static object create(string clsid)
        {
            string codeBase = (string)Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32").GetValue("CodeBase");
            Type type = Assembly.LoadFrom(new Uri(codeBase).LocalPath).GetExportedTypes().First(t => t.GUID == new Guid(clsid));
            return Activator.CreateInstance(type);
        }
    }
}
