// Stand-in for the ArcObjects Geodatabase, DataSourcesFile and GeoDatabaseUI libraries of the host
// program (ArcGIS), which can't be had here: a feature class is a shapefile's set of files
// (<dataset>.*) in a workspace folder, and an export copies those files.
using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriFieldType
    {
        esriFieldTypeSmallInteger = 0,
        esriFieldTypeInteger = 1,
        esriFieldTypeSingle = 2,
        esriFieldTypeDouble = 3,
        esriFieldTypeString = 4,
        esriFieldTypeDate = 5,
        esriFieldTypeOID = 6,
        esriFieldTypeGeometry = 7
    }

    public enum esriGeometryType
    {
        esriGeometryNull = 0,
        esriGeometryPoint = 1,
        esriGeometryMultipoint = 2,
        esriGeometryPolyline = 3,
        esriGeometryPolygon = 4
    }

    public interface IField
    {
        int VarType { get; }
        int Precision { get; }
        esriFieldType Type { get; }
    }

    public interface IFields
    {
        IField get_Field(int index);
    }

    public interface ITable
    {
        IFields Fields { get; }
        int FindField(string name);
    }

    public interface IFeatureClass
    {
        esriGeometryType ShapeType { get; }
    }

    public interface IWorkspace
    {
        string PathName { get; }
        IPropertySet ConnectionProperties { get; }
    }

    public interface IDataset
    {
        object FullName { get; }
        IWorkspace Workspace { get; }
        string Name { get; }
        string Category { get; }
    }

    public interface IWorkspaceName
    {
    }

    public interface IDatasetName
    {
        string Name { get; set; }
        IWorkspaceName WorkspaceName { get; set; }
    }

    public interface IFeatureClassName
    {
    }

    public interface IWorkspaceFactory
    {
        IWorkspace OpenFromFile(string fileName, int hWnd);
    }

    public class FieldClass : IField
    {
        public string Name { get; set; }
        public esriFieldType Type { get; set; }
        public int Precision { get; set; }

        /// <summary>
        /// The variant type of the field's values: VT_I2, VT_I4, VT_R4, VT_R8, VT_BSTR or VT_DATE.
        /// </summary>
        public int VarType
        {
            get
            {
                switch (Type)
                {
                    case esriFieldType.esriFieldTypeSmallInteger: return 2;
                    case esriFieldType.esriFieldTypeSingle: return 4;
                    case esriFieldType.esriFieldTypeDouble: return 5;
                    case esriFieldType.esriFieldTypeString: return 8;
                    case esriFieldType.esriFieldTypeDate: return 7;
                    default: return 3;
                }
            }
        }
    }

    public class FieldsClass : IFields
    {
        internal readonly List<FieldClass> Items = new List<FieldClass>();

        public void AddField(FieldClass field)
        {
            Items.Add(field);
        }

        public IField get_Field(int index)
        {
            return Items[index];
        }
    }

    public class WorkspaceNameClass : IWorkspaceName
    {
        public string PathName { get; set; }
    }

    public class FeatureClassName : IFeatureClassName, IDatasetName
    {
        public string Name { get; set; }
        public IWorkspaceName WorkspaceName { get; set; }
    }

    /// <summary>
    /// A folder of shapefiles.
    /// </summary>
    public class WorkspaceClass : IWorkspace, IDataset
    {
        private readonly PropertySetClass connection = new PropertySetClass();

        public WorkspaceClass(string path)
        {
            PathName = path;
            connection.SetProperty("DATABASE", path);
        }

        public string PathName { get; private set; }
        public IPropertySet ConnectionProperties { get { return connection; } }
        public object FullName { get { return new WorkspaceNameClass() { PathName = PathName }; } }
        public IWorkspace Workspace { get { return this; } }
        public string Name { get { return System.IO.Path.GetFileName(PathName); } }
        public string Category { get { return "Shapefile Workspace"; } }
    }

    /// <summary>
    /// The shapefile &lt;Name&gt;.shp and its side files in the workspace folder.
    /// </summary>
    public class FeatureClass : IFeatureClass, ITable, IDataset
    {
        public FeatureClass(WorkspaceClass workspace, string name, esriGeometryType shapeType, FieldsClass fields)
        {
            Workspace = workspace;
            Name = name;
            ShapeType = shapeType;
            Fields = fields;
        }

        public IWorkspace Workspace { get; private set; }
        public string Name { get; private set; }
        public esriGeometryType ShapeType { get; private set; }
        public IFields Fields { get; private set; }
        public string Category { get { return "Shapefile Feature Class"; } }

        public object FullName
        {
            get
            {
                return new FeatureClassName() { Name = Name, WorkspaceName = (IWorkspaceName)((IDataset)Workspace).FullName };
            }
        }

        public int FindField(string name)
        {
            return ((FieldsClass)Fields).Items.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace ESRI.ArcGIS.DataSourcesFile
{
    using ESRI.ArcGIS.Geodatabase;

    public class ShapefileWorkspaceFactory : IWorkspaceFactory
    {
        /// <summary>
        /// The hWnd is ignored, and the folder is only checked to exist, not to hold shapefiles. A
        /// missing folder gives DirectoryNotFoundException here, where ArcObjects raises a
        /// COMException.
        /// </summary>
        public IWorkspace OpenFromFile(string fileName, int hWnd)
        {
            if (!Directory.Exists(fileName))
                throw new DirectoryNotFoundException(fileName);
            return new WorkspaceClass(fileName);
        }
    }
}

namespace ESRI.ArcGIS.GeoDatabaseUI
{
    using ESRI.ArcGIS.Geodatabase;

    public interface IExportOperation
    {
        void ExportFeatureClass(IDatasetName inputDatasetName, object queryFilter, object selectionSet, object geometryDef, IFeatureClassName outputName, int hWnd);
    }

    /// <summary>
    /// Copies the input dataset's files into the output workspace folder under the output name,
    /// keeping each file's extension.
    /// </summary>
    public class ExportOperation : IExportOperation
    {
        /// <summary>
        /// The query filter, selection set, geometry definition and hWnd are ignored, so whole
        /// files are copied with every feature as stored. ArcObjects exports only the filtered or
        /// selected features and can apply the given geometry definition. Existing target files
        /// with the same name are overwritten.
        /// </summary>
        public void ExportFeatureClass(IDatasetName inputDatasetName, object queryFilter, object selectionSet, object geometryDef, IFeatureClassName outputName, int hWnd)
        {
            IDatasetName output = (IDatasetName)outputName;
            string sourceDir = ((WorkspaceNameClass)inputDatasetName.WorkspaceName).PathName;
            string targetDir = ((WorkspaceNameClass)output.WorkspaceName).PathName;
            string[] files = Directory.GetFiles(sourceDir, inputDatasetName.Name + ".*");
            if (files.Length == 0)
                throw new FileNotFoundException("No files of dataset " + inputDatasetName.Name, sourceDir);
            foreach (string file in files)
                File.Copy(file, Path.Combine(targetDir, output.Name + Path.GetExtension(file)), true);
        }
    }
}
