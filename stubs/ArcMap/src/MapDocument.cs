// Stand-in for the host program (ArcMap), which can't be had here: reads a map document in the
// stand-in's own plain JSON format into the ArcObjects stand-in's classes.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Newtonsoft.Json.Linq;

namespace ArcMap
{
    /// <summary>
    /// A map document holds the map's name, description, spatial reference code (0 for none),
    /// units and extent, and its feature layers: name, visibility, geometry type, extent, the
    /// shapefile's folder (relative to the document) and dataset name, fields and renderer.
    /// Enumerations are written by their ArcObjects names, colours as [red, green, blue] and
    /// extents as [xmin, ymin, xmax, ymax].
    /// </summary>
    public static class MapDocument
    {
        /// <summary>
        /// The document's ID is derived from its full path, so it is the same at every start.
        /// </summary>
        public static MxDocumentClass Load(string path)
        {
            path = Path.GetFullPath(path);
            JObject doc = JObject.Parse(File.ReadAllText(path));
            var map = new MapClass()
            {
                Name = (string)doc["name"],
                Description = (string)doc["description"],
                SpatialReference = new ProjectedCoordinateSystemClass() { FactoryCode = (int)doc["spatialReference"] },
                MapUnits = parse<esriUnits>(doc["units"]),
                FullExtent = extent(doc["extent"])
            };
            foreach (JToken layer in doc["layers"])
            {
                var fields = new FieldsClass();
                foreach (JToken field in layer["fields"])
                    fields.AddField(new FieldClass() { Name = (string)field["name"], Type = parse<esriFieldType>(field["type"]) });
                var workspace = new WorkspaceClass(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), (string)layer["source"])));
                map.AddLayer(new FeatureLayerClass()
                {
                    Name = (string)layer["name"],
                    Visible = (bool)layer["visible"],
                    AreaOfInterest = extent(layer["extent"]),
                    FeatureClass = new FeatureClass(workspace, (string)layer["dataset"], parse<esriGeometryType>(layer["geometry"]), fields),
                    Renderer = renderer(layer["renderer"])
                });
            }
            Guid id = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(path)));
            return new MxDocumentClass(map, id.ToString("B").ToUpper());
        }

        /// <summary>
        /// A renderer of type simple (symbol), uniqueValue (field, values with label and symbol,
        /// optional defaultLabel and defaultSymbol) or classBreaks (field, minimum, breaks with
        /// label and symbol, optional normalizationType, normalizationField, normalizationTotal).
        /// </summary>
        private static object renderer(JToken r)
        {
            switch ((string)r["type"])
            {
                case "simple":
                    return new SimpleRendererClass() { Symbol = symbol(r["symbol"]) };
                case "uniqueValue":
                    var unique = new UniqueValueRendererClass()
                    {
                        UseDefaultSymbol = r["defaultSymbol"] != null,
                        DefaultLabel = (string)r["defaultLabel"],
                        DefaultSymbol = symbol(r["defaultSymbol"])
                    };
                    unique.set_Field(0, (string)r["field"]);
                    foreach (JToken value in r["values"])
                        unique.AddValue((string)value["value"], (string)value["label"], symbol(value["symbol"]));
                    return unique;
                default:
                    var breaks = new ClassBreaksRendererClass()
                    {
                        Field = (string)r["field"],
                        MinimumBreak = (double)r["minimum"],
                        NormalizationType = parse<esriDataNormalization>(r["normalizationType"]),
                        NormalizationField = (string)r["normalizationField"],
                        NormalizationTotal = (double?)r["normalizationTotal"] ?? 0
                    };
                    foreach (JToken b in r["breaks"])
                        breaks.AddBreak((double)b["break"], (string)b["label"], symbol(b["symbol"]));
                    return breaks;
            }
        }

        /// <summary>
        /// A symbol of type simpleMarker (style, size, color, optional outline colour and
        /// outlineSize), pictureMarker (size, color), line (color, width) or fill (color, outline
        /// line).
        /// </summary>
        private static ISymbol symbol(JToken s)
        {
            if (s == null)
                return null;
            switch ((string)s["type"])
            {
                case "simpleMarker":
                    return new SimpleMarkerSymbolClass()
                    {
                        Style = parse<esriSimpleMarkerStyle>(s["style"]),
                        Size = (double)s["size"],
                        Color = color(s["color"]),
                        Outline = s["outline"] != null,
                        OutlineColor = color(s["outline"]),
                        OutlineSize = (double?)s["outlineSize"] ?? 0
                    };
                case "pictureMarker":
                    return new PictureMarkerSymbolClass() { Size = (double)s["size"], Color = color(s["color"]) };
                case "line":
                    return line(s);
                default:
                    return new SimpleFillSymbolClass() { Color = color(s["color"]), Outline = line(s["outline"]) };
            }
        }

        private static SimpleLineSymbolClass line(JToken s)
        {
            return new SimpleLineSymbolClass() { Color = color(s["color"]), Width = (double)s["width"] };
        }

        /// <summary>
        /// A missing colour is a null colour.
        /// </summary>
        private static RgbColor color(JToken c)
        {
            if (c == null)
                return new RgbColor() { NullColor = true };
            return new RgbColor() { Red = (int)c[0], Green = (int)c[1], Blue = (int)c[2] };
        }

        private static IEnvelope extent(JToken e)
        {
            return new EnvelopeClass() { XMin = (double)e[0], YMin = (double)e[1], XMax = (double)e[2], YMax = (double)e[3] };
        }

        /// <summary>
        /// A missing name gives the enumeration's zero value.
        /// </summary>
        private static T parse<T>(JToken name)
        {
            return name == null ? default(T) : (T)Enum.Parse(typeof(T), (string)name);
        }
    }
}
