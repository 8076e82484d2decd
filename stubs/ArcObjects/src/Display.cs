// Stand-in for the ArcObjects Display and Geometry libraries of the host program (ArcGIS), which
// can't be had here: symbols and colours hold their values; the display is a renderer's part and
// draws nothing.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Display
{
    public interface ISymbol
    {
    }

    public interface IColor
    {
        int RGB { get; set; }
        byte Transparency { get; set; }
        bool NullColor { get; set; }
    }

    public interface IRgbColor : IColor
    {
        int Red { get; set; }
        int Green { get; set; }
        int Blue { get; set; }
    }

    /// <summary>
    /// RGB packs the channels as red + green * 256 + blue * 65536.
    /// </summary>
    public class RgbColor : IRgbColor
    {
        public RgbColor()
        {
            Transparency = 255;
        }

        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public byte Transparency { get; set; }
        public bool NullColor { get; set; }

        public int RGB
        {
            get { return Red + (Green << 8) + (Blue << 16); }
            set
            {
                Red = value & 0xFF;
                Green = (value >> 8) & 0xFF;
                Blue = (value >> 16) & 0xFF;
            }
        }
    }

    public interface IMarkerSymbol : ISymbol
    {
        double Size { get; set; }
        IColor Color { get; set; }
    }

    public enum esriSimpleMarkerStyle
    {
        esriSMSCircle = 0,
        esriSMSSquare = 1,
        esriSMSCross = 2,
        esriSMSX = 3,
        esriSMSDiamond = 4
    }

    public interface ISimpleMarkerSymbol : IMarkerSymbol
    {
        esriSimpleMarkerStyle Style { get; set; }
        bool Outline { get; set; }
        double OutlineSize { get; set; }
        IColor OutlineColor { get; set; }
    }

    public interface ILineSymbol : ISymbol
    {
        IColor Color { get; set; }
        double Width { get; set; }
    }

    public interface IFillSymbol : ISymbol
    {
        IColor Color { get; set; }
        ILineSymbol Outline { get; set; }
    }

    public enum esriMaskStyle
    {
        esriMSNone = 0,
        esriMSHalo = 1
    }

    public interface IMask
    {
        esriMaskStyle MaskStyle { get; set; }
        double MaskSize { get; set; }
        IFillSymbol MaskSymbol { get; set; }
    }

    public class SimpleMarkerSymbolClass : ISimpleMarkerSymbol, IMask
    {
        public esriSimpleMarkerStyle Style { get; set; }
        public double Size { get; set; }
        public IColor Color { get; set; }
        public bool Outline { get; set; }
        public double OutlineSize { get; set; }
        public IColor OutlineColor { get; set; }
        public esriMaskStyle MaskStyle { get; set; }
        public double MaskSize { get; set; }
        public IFillSymbol MaskSymbol { get; set; }
    }

    /// <summary>
    /// A marker drawn from a picture file.
    /// </summary>
    public class PictureMarkerSymbolClass : IMarkerSymbol, IMask
    {
        /// <summary>
        /// Holds only a size and a colour, with no picture, whereas the ArcObjects class draws a
        /// bitmap or metafile loaded from a file.
        /// </summary>
        public double Size { get; set; }
        public IColor Color { get; set; }
        public esriMaskStyle MaskStyle { get; set; }
        public double MaskSize { get; set; }
        public IFillSymbol MaskSymbol { get; set; }
    }

    public class SimpleLineSymbolClass : ILineSymbol
    {
        public IColor Color { get; set; }
        public double Width { get; set; }
    }

    public class SimpleFillSymbolClass : IFillSymbol
    {
        public IColor Color { get; set; }
        public ILineSymbol Outline { get; set; }
    }

    public enum esriScreenCache
    {
        esriAllScreenCaches = -2,
        esriNoScreenCache = -1
    }

    public interface IDisplayTransformation
    {
        esriUnits Units { get; set; }
        IEnvelope Bounds { get; set; }
        IEnvelope VisibleBounds { get; set; }
    }

    public interface IDisplay
    {
        IDisplayTransformation DisplayTransformation { get; }
        void StartDrawing(int hDC, short cacheID);
        void SetSymbol(ISymbol symbol);
        void DrawPoint(IPoint point);
        void FinishDrawing();
    }

    /// <summary>
    /// Draws nothing: rendering symbols is the host's renderer's work, which the stand-in leaves
    /// out, so an exported marker icon is a blank image of the right size.
    /// </summary>
    public class SimpleDisplayClass : IDisplay
    {
        private class Transformation : IDisplayTransformation
        {
            public esriUnits Units { get; set; }
            public IEnvelope Bounds { get; set; }
            public IEnvelope VisibleBounds { get; set; }
        }

        private readonly IDisplayTransformation transformation = new Transformation();

        public IDisplayTransformation DisplayTransformation { get { return transformation; } }

        public void StartDrawing(int hDC, short cacheID)
        {
        }

        /// <summary>
        /// The symbol is not kept, whereas ArcObjects draws the following shapes with it until
        /// FinishDrawing.
        /// </summary>
        public void SetSymbol(ISymbol symbol)
        {
        }

        /// <summary>
        /// Empty here, so nothing reaches the device context passed to StartDrawing, where
        /// ArcObjects draws the point with the current symbol.
        /// </summary>
        public void DrawPoint(IPoint point)
        {
        }

        public void FinishDrawing()
        {
        }
    }
}

namespace ESRI.ArcGIS.Geometry
{
    public interface IEnvelope
    {
        double XMin { get; set; }
        double XMax { get; set; }
        double YMin { get; set; }
        double YMax { get; set; }
    }

    public class EnvelopeClass : IEnvelope
    {
        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
    }

    public interface IPoint
    {
        void PutCoords(double x, double y);
    }

    public class PointClass : IPoint
    {
        /// <summary>
        /// X and Y can only be set through PutCoords here, while the ArcObjects point also has
        /// writable X and Y properties.
        /// </summary>
        public double X { get; private set; }
        public double Y { get; private set; }

        public void PutCoords(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public interface ISpatialReference
    {
        int FactoryCode { get; }
    }

    /// <summary>
    /// A coordinate system known by its factory code; 0 is an unknown one.
    /// </summary>
    public class ProjectedCoordinateSystemClass : ISpatialReference
    {
        public int FactoryCode { get; set; }
    }
}
