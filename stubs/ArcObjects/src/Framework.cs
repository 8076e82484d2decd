// Stand-in for the ArcObjects Framework, ArcMapUI, SystemUI and CATID libraries of the host
// program (ArcGIS), which can't be had here. The application itself is the host stand-in's.
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Framework
{
    public interface IApplication
    {
        IDocument Document { get; }
        int hWnd { get; }
        object CurrentTool { set; }
        IExtension FindExtensionByCLSID(UID extensionCLSID);
    }

    public interface IDocument
    {
        IUID ID { get; }
    }

    public interface IDockableWindowManager
    {
    }

    public interface IToolBarDef
    {
        string Caption { get; }
        string Name { get; }
        int ItemCount { get; }
        void GetItemInfo(int pos, IItemDef itemDef);
    }

    public interface IItemDef
    {
        string ID { get; set; }
    }
}

namespace ESRI.ArcGIS.ArcMapUI
{
    public interface IMxDocument
    {
        IMap FocusMap { get; }
        IActiveView ActiveView { get; }
    }

    public interface IMxApplication
    {
    }

    public interface IDocumentEvents_Event
    {
    }

    /// <summary>
    /// A document holding one map; its ID stays the same for the document's lifetime.
    /// </summary>
    public class MxDocumentClass : Framework.IDocument, IMxDocument, IMapDocument, IDocumentEvents_Event
    {
        public MxDocumentClass(MapClass map, string id)
        {
            FocusMap = map;
            ID = new UIDClass() { Value = id };
        }

        public IUID ID { get; private set; }
        public IMap FocusMap { get; private set; }
        public IActiveView ActiveView { get { return (IActiveView)FocusMap; } }
    }
}

namespace ESRI.ArcGIS.SystemUI
{
    public interface ICommand
    {
        int Bitmap { get; }
        string Caption { get; }
        string Category { get; }
        bool Checked { get; }
        bool Enabled { get; }
        int HelpContextID { get; }
        string HelpFile { get; }
        string Message { get; }
        string Name { get; }
        void OnClick();
        void OnCreate(object hook);
        string Tooltip { get; }
    }
}

namespace ESRI.ArcGIS.ADF.CATIDs
{
    /// <summary>
    /// The component categories under which the host looks for extensions, commands and toolbars.
    /// </summary>
    public static class MxCATIDs
    {
        public const string MxExtension = "{B56A7C45-83D4-11D2-A2E9-080009B6F22B}";
        public const string MxCommands = "{B56A7C42-83D4-11D2-A2E9-080009B6F22B}";
        public const string MxCommandBars = "{B56A7C4A-83D4-11D2-A2E9-080009B6F22B}";
    }
}

namespace ESRI.ArcGIS
{
    public enum ProductCode
    {
        Desktop
    }
}
