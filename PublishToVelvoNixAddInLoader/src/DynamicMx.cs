using System;
using System.Text;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Geometry;

namespace PublishToVelvoNixAddInLoader
{
    /// <summary>
    /// Writes the registry entries that place a COM class in an ArcGIS component category and point
    /// the host at this assembly's file.
    /// </summary>
    public class DynamicMx
    {
        public static void Register(string key, string cat)
        {
            StringBuilder keyName = new StringBuilder(key);
            // The key arrives as a full path, but Registry.ClassesRoot expects it relative to that
            // hive, so the prefix is stripped.
            keyName.Replace(@"HKEY_CLASSES_ROOT\", "");
            //open the key, and create subkey "Implemented Categories"
            RegistryKey rkey = Registry.ClassesRoot.OpenSubKey(keyName.ToString(), true);
            // CreateSubKey opens the key if it already exists, so registering twice leaves a
            // single category entry.
            rkey.CreateSubKey("Implemented Categories").CreateSubKey(cat);
            //open the InProcServer32 subkey and add the CodeBase value
            RegistryKey inprocSubKey = rkey.OpenSubKey("InprocServer32", true);
            // CodeBase lets COM load the assembly from its file path without it being in the
            // global assembly cache.
            inprocSubKey.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
            //close the key
            inprocSubKey.Close();
            rkey.Close();
        }
        /// <summary>
        /// Reverses Register for the same key and category.
        /// </summary>
        public static void Unregister(string key, string cat)
        {
            //construct the key for COM object
            StringBuilder keyName = new StringBuilder(key);
            keyName.Replace(@"HKEY_CLASSES_ROOT\", "");
            //open the key and remove Implemented Categories for the ArcGIS components
            RegistryKey rkey = Registry.ClassesRoot.OpenSubKey(keyName.ToString(), true);
            // CreateSubKey here only ensures "Implemented Categories" exists, so DeleteSubKey has
            // a parent to work on.
            rkey.CreateSubKey("Implemented Categories").DeleteSubKey(cat);
            //open InprocServer32 subkey and delete CodeBase;InprocServer32 key must exist
            rkey.OpenSubKey("InprocServer32", true).DeleteValue("CodeBase", false);
            rkey.Close();
        }
    }
}
