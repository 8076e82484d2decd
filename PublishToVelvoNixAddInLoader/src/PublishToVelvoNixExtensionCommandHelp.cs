/*
 * Toolbar command that opens a help web page through the shell. Its constructor gets the "help"
 * icon from the plug-in type that PublishToVelvoNixExtension loaded and keeps a GDI handle to it,
 * which the finalizer frees. Every text property except Category returns the hashtable's
 * command_help entry. The command is always enabled and does not depend on finding the extension.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Framework;

namespace PublishToVelvoNixAddInLoader
{
    /// <summary>
    /// This ID is the one the toolbar gives for position 2.
    /// </summary>
    [Guid("57DCDE1F-061B-4BEE-81CF-A042CF975F1C")]
    public class PublishToVelvoNixExtensionCommandHelp : ICommand
    {
        /// <summary>
        /// Same category ID as the other two commands.
        /// </summary>
        static private string catid = "{B56A7C42-83D4-11D2-A2E9-080009B6F22B}";

        #region custom members
        Bitmap m_bitmap;
        /// <summary>
        /// Stays zero when the icon could not be loaded, and Bitmap then reports 0.
        /// </summary>
        IntPtr m_hBitmap;
        #endregion

        public PublishToVelvoNixExtensionCommandHelp()
        {
            try
            {
                // Uses the "help" icon from the plug-in. Failure leaves m_bitmap null, and the
                // command then has no bitmap.
                m_bitmap = (Bitmap)PublishToVelvoNixExtension.velvonixPublishButton.InvokeMember("GetIcon", BindingFlags.InvokeMethod, Type.DefaultBinder, null, new object[] { "help" });
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "Invalid Bitmap");
            }
            // Only a loaded icon gets a GDI handle, and the finalizer later deletes it.
            if (m_bitmap != null)
                m_hBitmap = m_bitmap.GetHbitmap();
        }

        ~PublishToVelvoNixExtensionCommandHelp()
        {
            // There is no DeleteObject() function in C#,
            // So we need to import it to delete icon bitmap object
            if (m_hBitmap.ToInt32() != 0)
                DeleteObject(m_hBitmap);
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

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #region Overriden Class Methods
        public void OnClick()
        {
            try
            {
                // The page is opened through the shell. Any exception is swallowed, so a click
                // never shows an error.
                System.Diagnostics.Process.Start("https://manual.mappublisher.example/knowledge-base/how-to-publish-your-maps-from-arcmap/");
            } catch
            {
            }
        }
        #endregion

        #region ICommand Members

        public string Message
        {
            get
            {
                // Message, Caption, Tooltip and Name all return this same command_help entry.
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["command_help"];
            }
        }

        public int Bitmap
        {
            get
            {
                // Zero when the constructor got no icon.
                return m_hBitmap.ToInt32();
            }
        }

        /// <summary>
        /// The hook is not stored, because OnClick does not use the application.
        /// </summary>
        public void OnCreate(object hook)
        {
            
        }

        public string Caption
        {
            get
            {
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["command_help"];
            }
        }

        public string Tooltip
        {
            get
            {
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["command_help"];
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
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["command_help"];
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
                // Unlike the main command, this one does no extension lookup, so it stays
                // clickable even if the plug-in failed to load.
                return true;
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
                // Reads the category key shared by all three commands.
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["category"];
            }
        }
        #endregion
    }
}
