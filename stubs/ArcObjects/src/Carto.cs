// Stand-in for the ArcObjects Carto library of the host program (ArcGIS), which can't be had here:
// a map of feature layers with their renderers, read by the add-in. No drawing is done.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
    public interface IMap
    {
        string Name { get; }
        string Description { get; }
        ISpatialReference SpatialReference { get; }
        esriUnits MapUnits { get; }
        int LayerCount { get; }
        ILayer get_Layer(int index);
    }

    public interface IMapDocument
    {
    }

    public interface IActiveView
    {
        IEnvelope FullExtent { get; }
    }

    public interface ILayer
    {
        string Name { get; }
        bool Visible { get; }
        IEnvelope AreaOfInterest { get; }
    }

    public interface IFeatureLayer : ILayer
    {
        IFeatureClass FeatureClass { get; }
    }

    public interface IGeoFeatureLayer : IFeatureLayer
    {
        object Renderer { get; }
    }

    public interface IDisplayTable
    {
        ITable DisplayTable { get; }
    }

    public interface ISimpleRenderer
    {
        ISymbol Symbol { get; }
    }

    public interface IUniqueValueRenderer
    {
        string get_Field(int index);
        int ValueCount { get; }
        string get_Value(int index);
        string get_Label(string value);
        string get_Description(string value);
        ISymbol get_Symbol(string value);
        bool UseDefaultSymbol { get; }
        string DefaultLabel { get; }
        ISymbol DefaultSymbol { get; }
    }

    public interface IClassBreaksRenderer
    {
        string Field { get; }
        double MinimumBreak { get; }
        int BreakCount { get; }
        double get_Break(int index);
        string get_Description(int index);
        string get_Label(int index);
        ISymbol get_Symbol(int index);
    }

    public interface IRendererClasses
    {
        int ClassCount { get; }
        string get_WhereClause(int index, ITable table);
    }

    public enum esriDataNormalization
    {
        esriNormalizeByNothing = 0,
        esriNormalizeByField = 1,
        esriNormalizeByLog = 2,
        esriNormalizeByPercentOfTotal = 3,
        esriNormalizeByArea = 4
    }

    public interface IDataNormalization
    {
        esriDataNormalization NormalizationType { get; }
        string NormalizationField { get; }
        double NormalizationTotal { get; }
    }

    public class MapClass : IMap, IActiveView
    {
        private readonly List<ILayer> layers = new List<ILayer>();

        public string Name { get; set; }
        public string Description { get; set; }
        public ISpatialReference SpatialReference { get; set; }
        public esriUnits MapUnits { get; set; }
        public IEnvelope FullExtent { get; set; }
        public int LayerCount { get { return layers.Count; } }

        public ILayer get_Layer(int index)
        {
            return layers[index];
        }

        public void AddLayer(ILayer layer)
        {
            layers.Add(layer);
        }
    }

    public class FeatureLayerClass : IGeoFeatureLayer, IDisplayTable
    {
        public string Name { get; set; }
        public bool Visible { get; set; }
        public IEnvelope AreaOfInterest { get; set; }
        public IFeatureClass FeatureClass { get; set; }
        public object Renderer { get; set; }
        public ITable DisplayTable { get { return FeatureClass as ITable; } }
    }

    public class SimpleRendererClass : ISimpleRenderer
    {
        public ISymbol Symbol { get; set; }
    }

    /// <summary>
    /// Like the host's own renderers, it can't build where clauses for a plain table, so callers
    /// build their own.
    /// </summary>
    public abstract class ClassRenderer : IRendererClasses
    {
        public abstract int ClassCount { get; }

        public string get_WhereClause(int index, ITable table)
        {
            throw new NotSupportedException("No where clause for this table.");
        }
    }

    public class UniqueValueRendererClass : ClassRenderer, IUniqueValueRenderer
    {
        private readonly List<string> values = new List<string>();
        private readonly Dictionary<string, string> labels = new Dictionary<string, string>();
        private readonly Dictionary<string, ISymbol> symbols = new Dictionary<string, ISymbol>();
        private string field;

        public bool UseDefaultSymbol { get; set; }
        public string DefaultLabel { get; set; }
        public ISymbol DefaultSymbol { get; set; }
        public int ValueCount { get { return values.Count; } }
        public override int ClassCount { get { return values.Count; } }

        /// <summary>
        /// The index is ignored and the one stored field is returned, whereas the ArcObjects
        /// renderer keeps up to three fields and returns the one at the given index.
        /// </summary>
        public string get_Field(int index)
        {
            return field;
        }

        /// <summary>
        /// The index is ignored here too, so a second call replaces the field instead of setting
        /// another one as ArcObjects would.
        /// </summary>
        public void set_Field(int index, string name)
        {
            field = name;
        }

        public void AddValue(string value, string label, ISymbol symbol)
        {
            values.Add(value);
            labels[value] = label;
            symbols[value] = symbol;
        }

        public string get_Value(int index)
        {
            return values[index];
        }

        public string get_Label(string value)
        {
            return labels[value];
        }

        /// <summary>
        /// Always empty in this stub, which has no way to set a description, unlike the ArcObjects
        /// renderer, which returns the description stored for the value.
        /// </summary>
        public string get_Description(string value)
        {
            return "";
        }

        public ISymbol get_Symbol(string value)
        {
            return symbols[value];
        }
    }

    public class ClassBreaksRendererClass : ClassRenderer, IClassBreaksRenderer, IDataNormalization
    {
        private readonly List<double> breaks = new List<double>();
        private readonly List<string> labels = new List<string>();
        private readonly List<ISymbol> symbols = new List<ISymbol>();

        public string Field { get; set; }
        public double MinimumBreak { get; set; }
        public esriDataNormalization NormalizationType { get; set; }
        public string NormalizationField { get; set; }
        public double NormalizationTotal { get; set; }
        public int BreakCount { get { return breaks.Count; } }
        public override int ClassCount { get { return breaks.Count; } }

        public void AddBreak(double upperBound, string label, ISymbol symbol)
        {
            breaks.Add(upperBound);
            labels.Add(label);
            symbols.Add(symbol);
        }

        public double get_Break(int index)
        {
            return breaks[index];
        }

        /// <summary>
        /// Always empty here, whereas ArcObjects returns the description stored for the class at
        /// this index.
        /// </summary>
        public string get_Description(int index)
        {
            return "";
        }

        public string get_Label(int index)
        {
            return labels[index];
        }

        public ISymbol get_Symbol(int index)
        {
            return symbols[index];
        }
    }
}
