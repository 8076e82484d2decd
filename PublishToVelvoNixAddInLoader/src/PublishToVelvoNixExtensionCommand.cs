/*
 * Main toolbar command, which opens the plug-in's publishing form. The constructor gets the "main"
 * icon from the plug-in type that PublishToVelvoNixExtension loaded and converts it to a GDI
 * bitmap handle. The Bitmap property reports that handle and the finalizer frees it. Text
 * properties read the shared info hashtable, OnCreate stores the application hook, and Enabled is
 * true only while the extension is found in that application. Because all of this goes through the
 * extension's static fields, the extension's constructor must run first.
 */
using System;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Framework;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;


namespace PublishToVelvoNixAddInLoader
{
    [Guid("57DCDE1F-061B-4BEE-81CF-A042CF975F1A")]
    public class PublishToVelvoNixExtensionCommand : ICommand
    {
        /// <summary>
        /// Same category ID as the web page and help commands.
        /// </summary>
        static private string catid = "{B56A7C42-83D4-11D2-A2E9-080009B6F22B}";

        #region custom members
        Bitmap m_bitmap;
        IApplication m_application;
        /// <summary>
        /// GDI handle from GetHbitmap. It stays zero when no icon was loaded.
        /// </summary>
        IntPtr m_hBitmap;
        #endregion

        #region local variables
        /// <summary>
        /// Enabled overwrites this on every read, and only its null check is used.
        /// </summary>
        private IExtensionConfig m_extensionConfig;
        #endregion

        public PublishToVelvoNixExtensionCommand()
        {
            
            try
            {

                // If the extension constructor failed, the type is null and this call throws. The
                // exception is traced, m_bitmap stays null and the command has no bitmap.
                m_bitmap = (Bitmap)PublishToVelvoNixExtension.velvonixPublishButton.InvokeMember("GetIcon", BindingFlags.InvokeMethod, Type.DefaultBinder, null, new object[] { "main" });
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "Invalid Bitmap");
            }
            // GetHbitmap allocates a GDI object that garbage collection does not free, so the
            // finalizer releases it.
            if (m_bitmap != null)
                m_hBitmap = m_bitmap.GetHbitmap();
        }

        ~PublishToVelvoNixExtensionCommand()
        {
            // A zero handle means no bitmap was created, so there is nothing to delete.
            if (m_hBitmap.ToInt32() != 0)
            {
                DeleteObject(m_hBitmap);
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

        /// <summary>
        /// Frees the GDI bitmap handle made in the constructor.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #region Overriden Class Methods
        public void OnClick()
        {
            try
            {
                // Every click calls Init with the stored hook and the original add-in folder, then
                // calls ShowForm; both are static calls. An error from either call is shown in a
                // message box, including the case where the plug-in type is null.
                PublishToVelvoNixExtension.velvonixPublishButton.InvokeMember("Init", BindingFlags.InvokeMethod, Type.DefaultBinder, null, new object[] { m_application, PublishToVelvoNixExtension.dllPath });
                PublishToVelvoNixExtension.velvonixPublishButton.InvokeMember("ShowForm", BindingFlags.InvokeMethod, Type.DefaultBinder, null, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("An error has occured: \n{0}", ex.Message), "Error");
            }
        }
        #endregion


        #region ICommand Members
        public string Message
        {
            get
            {

                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["message"];
            }
        }

        public int Bitmap
        {
            get
            {

                // Returns 0 when no icon was loaded.
                return m_hBitmap.ToInt32();
            }
        }

        public void OnCreate(object hook)
        {
            // A hook that is not an IApplication leaves m_application null, which keeps Enabled
            // false.
            m_application = hook as IApplication;
        }

        public string Caption
        {
            get
            {
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["command_caption"];
            }
        }

        public string Tooltip
        {
            get
            {
                // Uses the same command_caption key as Caption.
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["command_caption"];
            }
        }

        public int HelpContextID
        {
            get
            {
                return 0;
            }
        }

        public string Name
        {
            get
            {
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["command_name"];
            }
        }

        public bool Checked
        {
            get
            {
                return false;
            }
        }

        public bool Enabled
        {
            get
            {

                // The CLSID below is PublishToVelvoNixExtension's Guid attribute, so the command
                // is enabled only when the framework finds that extension. With no application,
                // the result is false and no lookup is made.
                Boolean bEnabled = false;
                if (m_application != null)
                {
                    UID extensionUID = new UIDClass();

                    extensionUID.Value = "{7DCF50A1-39F9-42F7-B05A-0D7E66F5A761}";
                    m_extensionConfig = m_application.FindExtensionByCLSID(extensionUID) as IExtensionConfig;
                    if (m_extensionConfig != null)
                    {
                        bEnabled = true;
                    }
                    else
                    {
                        bEnabled = false;
                    }
                }

                return bEnabled;
            }
        }

        public string HelpFile
        {
            get
            {
                return null;
            }
        }



        public string Category //read-only property
        {
            get
            {
                // The other two commands read the same key, so all three share one category.
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["category"];
            }
        }
        #endregion
    }
}
