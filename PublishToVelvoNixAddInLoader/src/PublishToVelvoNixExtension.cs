/*
 * Loads the publishing plug-in from a private copy and shares its metadata with the toolbar and
 * the commands. The constructor copies the files in this assembly's folder into a new GUID-named
 * folder under local application data. It loads PublishToVelvoNix.dll from that copy and stores
 * three things in static fields that the other classes read: the plug-in's ControlSync type, the
 * hashtable its GetInfo returns, and the original folder path. Shutdown asks the plug-in to clean
 * up, then deletes the copy folder, or marks it so that a later constructor run deletes it.
 */
using System;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.esriSystem;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Windows.Forms;

namespace PublishToVelvoNixAddInLoader
{
    [
    Guid("7DCF50A1-39F9-42F7-B05A-0D7E66F5A761"),
    ClassInterface(ClassInterfaceType.None),
    ProgId("PublishToVelvoNixAddIn.PublishToVelvoNixAddInButton")
    ]
    public class PublishToVelvoNixExtension : IExtension, IExtensionConfig
    {
        #region local variables
        /// <summary>
        /// Only the State property reads or writes this field.
        /// </summary>
        private esriExtensionState m_extensionState;
        static private string catid = "{B56A7C45-83D4-11D2-A2E9-080009B6F22B}";
        #endregion

        /// <summary>
        /// Set by the constructor and used as the type for every reflective call in the add-in. It
        /// is null until the constructor runs, and stays null if loading fails.
        /// </summary>
        public static Type velvonixPublishButton;
        /// <summary>
        /// Keys read across the add-in are name, product_name, description, message, category,
        /// command_caption, command_name, command_help and command_browser.
        /// </summary>
        public static Hashtable velvonixPublishInfo;
        private static Assembly asm;
        /// <summary>
        /// Folder for this session's copy. It always ends in a backslash, so file names can be
        /// appended to it directly.
        /// </summary>
        private static string shadowCopyDir;
        public static string dllPath;

        public PublishToVelvoNixExtension()
        {
            try
            {
                string asmPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\VelvoNix ArcMap Publisher\";

                if (!Directory.Exists(asmPath))
                {
                    Directory.CreateDirectory(asmPath);
                }

                // Deletes copy folders that an earlier Shutdown marked with a clean-it-up file.
                // Any error, such as a folder still in use, is ignored so that startup continues.
                try
                {
                    DirectoryInfo di = new DirectoryInfo(asmPath);

                    DirectoryInfo[] subDirs = di.GetDirectories();

                    foreach (DirectoryInfo subDir in subDirs)
                    {
                        if (File.Exists(subDir.FullName + @"\clean-it-up"))
                        {
                            Directory.Delete(subDir.FullName, true);
                        }
                    }


                } catch
                {

                }

                // Draws new GUIDs until the folder name is free, so a folder left by an earlier
                // session is never reused.
                do
                {
                    shadowCopyDir = asmPath + Guid.NewGuid().ToString() + @"\";
                } while (Directory.Exists(shadowCopyDir));





                Directory.CreateDirectory(shadowCopyDir);

                // Ends with a separator. This original folder, not the copy, is what SetAppPath
                // here and Init in the main command receive.
                dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

                // Only top-level files are copied, and subfolders of dllPath are skipped. A file
                // that already exists in the destination is overwritten.
                foreach (string f in Directory.GetFiles(dllPath, "*.*"))
                {
                    string destFile = Path.Combine(shadowCopyDir, Path.GetFileName(f));
                    File.Copy(f, destFile, true);
                }



                // The runtime holds open the copied file, not the one in dllPath.
                asm = Assembly.LoadFrom(shadowCopyDir + "PublishToVelvoNix.dll");
                velvonixPublishButton = asm.GetType("PublishToVelvoNixAddIn.ControlSync");
                // GetInfo and SetAppPath are called as static methods with a null target. GetInfo
                // takes no arguments.
                velvonixPublishInfo = (Hashtable)velvonixPublishButton.InvokeMember("GetInfo", BindingFlags.InvokeMethod, Type.DefaultBinder, null, null);

                velvonixPublishButton.InvokeMember("SetAppPath", BindingFlags.InvokeMethod, Type.DefaultBinder, null, new object[] { dllPath });

            }
            catch (Exception ex)
            {
                // Any failure only shows a message. Statics set before the failure keep their
                // values and the rest stay null, so later property reads and command constructors
                // can throw.
                MessageBox.Show("Error" + ex.Message);
            }
            
        }

        #region Component Category Registration
        [ComRegisterFunction()]
        static void Reg(string regKey)
        {
            DynamicMx.Register(regKey, catid);
        }
        [ComUnregisterFunction()]
        static void Unreg(string regKey)
        {
            DynamicMx.Unregister(regKey, catid);
        }
        #endregion

        #region IExtension Members
        public ESRI.ArcGIS.esriSystem.esriExtensionState State
        {
            get
            {
                return m_extensionState;
            }
            set
            {
                m_extensionState = value;
            }
        }
        #endregion

        #region IExtensionConfig Members
        public string Description
        {
            get
            {
                return (string)velvonixPublishInfo["description"];
            }
        }

        public string ProductName
        {
            get
            {
                return (string)velvonixPublishInfo["product_name"];
            }
        }

        public void Shutdown()
        {
            // The plug-in's CleanUp runs before its folder is removed.
            velvonixPublishButton.InvokeMember("CleanUp", BindingFlags.InvokeMethod, Type.DefaultBinder, null, null);

            try
            {
                // Errors are ignored so that Shutdown always reaches the check below.
                Directory.Delete(shadowCopyDir, true);
            } catch
            {
            }

            // A folder the delete above could not remove is marked for deletion on the next start.
            if (Directory.Exists(shadowCopyDir))
                File.WriteAllText(shadowCopyDir + "clean-it-up", "1");
        }
        #endregion

        public string Name
        {
            get
            {
                return (string)velvonixPublishInfo["name"];
            }
        }

        /// <summary>
        /// Does nothing, because all loading happens in the constructor.
        /// </summary>
        public void Startup(ref object initializationData)
        {
           
        }
    }
}
