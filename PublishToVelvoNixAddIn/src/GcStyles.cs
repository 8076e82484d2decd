using System.Collections;
using System.Collections.Generic;

namespace PublishToVelvoNixAddIn
{
    /// <summary>
    /// Turns a Symbology descriptor into the style the service gets for a layer.
    /// </summary>
    public static class GcStyles
    {
        /// <summary>
        /// A JSON list with one entry per class: one for a simple renderer, one per value plus the
        /// default symbol for unique values, one per break for class breaks. Classes whose symbol
        /// is unsupported are left out.
        /// </summary>
        public static string AnalyzeSymbology(string geometryType, object symbology)
        {
            var classes = new List<object>();
            switch (symbology.getProperty<string>("type"))
            {
                case "UniqueValue":
                    foreach (object value in symbology.getProperty<IEnumerable>("values"))
                        addClass(classes, geometryType, value.getProperty("symbol"), value.getProperty<string>("whereExpr"), value.getProperty<string>("label"));
                    object defaultSymbol = symbology.getProperty("defaultSymbol");
                    if (defaultSymbol != null)
                        addClass(classes, geometryType, defaultSymbol.getProperty("symbol"), null, defaultSymbol.getProperty<string>("label"));
                    break;
                case "ClassBreaks":
                    foreach (object brk in symbology.getProperty<IEnumerable>("breaks"))
                        addClass(classes, geometryType, brk.getProperty("symbol"), brk.getProperty<string>("whereExpr"), brk.getProperty<string>("label"));
                    break;
                default:
                    // A simple renderer's descriptor is its symbol.
                    addClass(classes, geometryType, symbology, null, null);
                    break;
            }
            return classes.toJsonString();
        }

        /// <summary>
        /// The entry holds the where expression and label when given, and the symbol's values that
        /// draw the geometry type: a simple or picture marker, a line, or a fill with its outline.
        /// </summary>
        private static void addClass(List<object> classes, string geometryType, object symbol, string whereExpr, string label)
        {
            if (symbol is string)
                return;
            var entry = new Dictionary<string, object>();
            if (whereExpr != null)
                entry["whereExpr"] = whereExpr;
            if (label != null)
                entry["label"] = label;
            string[] names;
            switch (geometryType)
            {
                case "point":
                    if (symbol.getProperty<string>("type") == "picture")
                        names = new[] { "type", "dir", "icon", "width" };
                    else
                        names = new[] { "type", "shape", "size", "fill", "outline", "outlineWidth" };
                    break;
                case "line":
                    names = new[] { "line", "width" };
                    break;
                case "polygon":
                    names = new[] { "fill", "outline", "outlineWidth" };
                    break;
                default:
                    names = new string[0];
                    break;
            }
            foreach (string name in names)
                entry[name] = symbol.getProperty(name);
            classes.Add(entry);
        }
    }
}
