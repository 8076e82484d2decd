/*
 * Defines a toolbar with three items for the ArcGIS framework and registers it under its component
 * category through DynamicMx. Its caption and name come from the hashtable that the
 * PublishToVelvoNixExtension constructor fills, so they can only be read once that constructor has
 * succeeded. The item IDs are the Guid attributes of the three command classes, in this order:
 * main command, web page command, help command.
 */
using System;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Runtime.InteropServices;

namespace PublishToVelvoNixAddInLoader
{
    [Guid("EE0B89AD-3AE9-4C11-BFEC-59E0BB26C710")]
    public class ExtensionToolbar : IToolBarDef
    {
        #region COM Registration Function(s)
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
        /// Category ID that Reg and Unreg pass to DynamicMx; the three commands register under a
        /// different one.
        /// </summary>
        private static string catid = "{B56A7C4A-83D4-11D2-A2E9-080009B6F22B}";

        #region IToolBarDef Members

        public string Caption
        {
            get
            {
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["product_name"];
            }
        }

        public string Name
        {
            get
            {
                return (string)PublishToVelvoNixExtension.velvonixPublishInfo["name"];
            }
        }

        public int ItemCount
        {
            get
            {
                // Must equal the number of cases in GetItemInfo, because the framework asks for
                // positions 0 to 2.
                return 3;
            }
        }

        public void GetItemInfo(int pos, IItemDef itemDef)
        {
            // A position outside 0 to 2 leaves itemDef unchanged.
            switch (pos)
            {
                case 0:
                    itemDef.ID = "{57DCDE1F-061B-4BEE-81CF-A042CF975F1A}";
                    break;
                case 1:
                    itemDef.ID = "{57DCDE1F-061B-4BEE-81CF-A042CF975F1B}";
                    break;
                case 2:
                    itemDef.ID = "{57DCDE1F-061B-4BEE-81CF-A042CF975F1C}";
                    break;

            }
        }
        #endregion
    }
}
