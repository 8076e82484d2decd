/*
 * Exports ArcMap feature layers as shapefiles into one temporary folder per session and zips that
 * folder for upload. PackFeatureLayer hands off to toShapefile, which moves onto the form's thread
 * and builds a name from the source dataset and its connection. Names already listed in
 * Datasource.existing_datasource return at once; any other name is exported, listed and sets the
 * modified flag. Reading CompressedShapefile zips the folder again only while modified is set, so
 * repeated reads reuse one archive, and CompressedShapefileSize reads its path through that
 * property. ClearTemp removes the folder and the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseUI;

namespace PublishToVelvoNixAddIn {
    public static class DataExporter {
        /// <summary>
        /// Built once from the temp path and the tick count when the type is first used, so every
        /// export in the process writes to the same folder and the archive sits beside it with a
        /// .zip suffix.
        /// </summary>
        private static string shpDirPath = string.Format("{0}_tempShp{1}", Path.GetTempPath(), DateTime.Now.Ticks);
        private static string shpZipFilePath = string.Format("{0}.zip", shpDirPath);
        /// <summary>
        /// Starts true so the first read of CompressedShapefile zips whatever exists; it is set
        /// again after each new export and cleared only by a successful zip.
        /// </summary>
        private static bool modified = true;
        private static Dictionary<string, int> names = new Dictionary<string, int>();

        /// <summary>
        /// When true, toShapefile returns the generated name without writing anything or
        /// registering it.
        /// </summary>
        public static bool DummyExport = false;

        /// <summary>
        /// Yields the archive path, or null when zipping fails; a missing shapefile folder counts
        /// as success, so the path is returned even though no archive may have been written.
        /// </summary>
        public static string CompressedShapefile {
            get {
                bool status = true;
                if (modified == true)
                    status = compressOutputShapefiles();
                if (status)
                    return shpZipFilePath;
                else
                    return null;
            }
        }

        public static void ClearNames() {
            names.Clear();
        }

        /// <summary>
        /// Returns false if either deletion throws; the folder is deleted first, so a failure on
        /// the archive leaves the folder already gone.
        /// </summary>
        public static bool ClearTemp() {
            bool ok = false;
            try {
                DirectoryInfo di = new DirectoryInfo(shpDirPath);
                if (di.Exists) {
                    di.Delete(true);
                }
                FileInfo fi = new FileInfo(shpZipFilePath);
                if (fi.Exists) {
                    fi.Delete();
                }
                ok = true;
            } catch (Exception) {
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Returns only the file name, for example "roads_&lt;hash&gt;.shp", and null for an
        /// unhandled destination or for any exception thrown during export.
        /// </summary>
        public static string PackFeatureLayer(IFeatureLayer layer, ExportTo destination) {
            try {
                string returned_filepath = null;
                switch (destination) {
                    case ExportTo.ShapefileGP:
                        returned_filepath = toShapefile(layer);
                        break;
                    default:
                        return null;
                }

                if (returned_filepath != null) {
                    return Path.GetFileName(returned_filepath);
                }
                return null;
            } catch (Exception) {
                return null;
            }
        }

        public enum ExportTo {
            ShapefileGP
        }

        private static string toShapefile(IFeatureLayer layer) {
            // When called off the form's thread, the method runs itself again through Invoke and
            // passes back that call's result synchronously.
            if (ControlSync.Form.InvokeRequired) {
                return (string)ControlSync.Form.Invoke(new Func<IFeatureLayer, string>(toShapefile), new object[] { layer });
            }

            string layerName = getUniqueName(layer);

            // Names already exported return early without touching disk, so each source dataset is
            // written at most once per session.
            if (DummyExport || Datasource.existing_datasource.Contains(layerName))
                return layerName + ".shp";

            Directory.CreateDirectory(shpDirPath);

            IDataset inDataset = (layer as IDisplayTable).DisplayTable as IFeatureClass as IDataset;

            IDatasetName inDatasetName = inDataset.FullName as IDatasetName;

            IWorkspaceFactory workspaceFact = new ShapefileWorkspaceFactory();
            // Opens the temp folder as a shapefile workspace only to get its name object, which
            // becomes the target workspace of the export.
            IWorkspaceName workspaceName = ((IDataset)workspaceFact.OpenFromFile(shpDirPath, 0)).FullName as IWorkspaceName;

            IDatasetName outDatasetName = new FeatureClassName() as IDatasetName;
            outDatasetName.Name = layerName;
            outDatasetName.WorkspaceName = workspaceName;

            IExportOperation expOp = new ExportOperation();
            // The three nulls pass no query filter, selection set or geometry definition, and the
            // form's window handle is given as the parent window.
            expOp.ExportFeatureClass(inDatasetName, null, null, null, outDatasetName as IFeatureClassName, (int)ControlSync.Form.Handle);
            // Registered only once written, so a failed export is tried again on the next request.
            Datasource.existing_datasource.Add(layerName);

            modified = true;
            return layerName + ".shp";
        }

        /// <summary>
        /// Two layers on the same dataset and connection get the same name, while same-named
        /// datasets from different workspaces differ. The key joins workspace path, dataset name,
        /// category when available, and every connection property as "key = value"; Util.getMd5Hash
        /// of that key is appended to the dataset name, e.g. "roads_" plus the hash.
        /// </summary>
        private static string getUniqueName(IFeatureLayer layer) {
            IDataset layerdataset = (layer as IDisplayTable).DisplayTable as IFeatureClass as IDataset;
            string duplicateString = "";

            try {
                duplicateString = layerdataset.Workspace.PathName + "_" + layerdataset.Name + "_" + layerdataset.Category + "_";
            } catch (System.NotImplementedException) {
                duplicateString = layerdataset.Workspace.PathName + "_" + layerdataset.Name + "_";
            }

            object allPropertyKeys;
            object allPropertyValues;
            layerdataset.Workspace.ConnectionProperties.GetAllProperties(out allPropertyKeys, out allPropertyValues);
            System.Array PropertyKeys = (System.Array)allPropertyKeys;
            System.Array PropertyValues = (System.Array)allPropertyValues;
            for (int i = 0; i < PropertyKeys.Length; i++) {
                duplicateString += string.Format(@"{0} = {1}", PropertyKeys.GetValue(i), PropertyValues.GetValue(i));
            }

            return layerdataset.Name + "_" + Util.getMd5Hash(duplicateString);
        }

        /// <summary>
        /// Util.Zip.ZipLevel is shared state and is set to 5 before each zip. Only the top-level
        /// files of the folder are passed to ZipFiles.
        /// </summary>
        private static bool compressOutputShapefiles() {
            Util.Zip.ZipLevel = 5;
            DirectoryInfo di = new DirectoryInfo(shpDirPath);
            if (!di.Exists)
                return true;
            bool setmodified = Util.Zip.ZipFiles(di.GetFiles(), shpZipFilePath);
            // modified stays set after a failed zip, so the next read of CompressedShapefile tries
            // again.
            if (setmodified == true)
                modified = false;
            return setmodified;
        }

        /// <summary>
        /// Reports the archive size in megabytes, e.g. 1,572,864 bytes gives 1.5; it gives 0 when
        /// there is no path or the file cannot be read.
        /// </summary>
        public static double CompressedShapefileSize {
            get {
                double length = 0;
                string cs = CompressedShapefile;
                if (!String.IsNullOrEmpty(cs)) {
                    try {
                        FileInfo fi = new FileInfo(cs);
                        length = fi.Length / 1024.0 / 1024.0;
                    } catch (Exception) {
                        return length;
                    }
                }
                return length;
            }
        }
    }
}
