/*
 * Turns a feature layer's renderer into nested anonymous objects that describe its styling. A
 * simple renderer gives one symbol description. Unique-value and class-break renderers give a list
 * of classes, each with a where expression, label, description and symbol description. Fills and
 * lines are described by colour and width, circle and square simple markers inline. Any other
 * marker is saved as a PNG by IconExporter and referenced through a directory built from
 * CurrentUserHash and CurrentMapResourceFolderName, which are read at analysis time. Unsupported
 * layer types, renderers and symbols give a plain message string instead of an object.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using imageFormat = System.Drawing.Imaging.ImageFormat;
using IO = System.IO;

namespace PublishToVelvoNixAddIn {
    public static class Symbology {
        public static string SymbolUploadDirName {
            get {
                return "uploadedSymbols";
            }
        }

        public static string CurrentMapResourceFolderName { get; set; }
        public static string CurrentUserHash { get; set; }

        /// <summary>
        /// The renderer tests run in order, so a renderer implementing several of these interfaces
        /// is handled by the first one that matches.
        /// </summary>
        public static object Analyze(IFeatureLayer layer) {
            if (layer is IGeoFeatureLayer) {
                IGeoFeatureLayer geoLayer = layer as IGeoFeatureLayer;
                if (geoLayer.Renderer is ISimpleRenderer) {
                    return Renderer.Simple.analyze(geoLayer.Renderer as ISimpleRenderer);
                }
                if (geoLayer.Renderer is IUniqueValueRenderer) {
                    return Renderer.UniqueValue.analyze(geoLayer.Renderer as IUniqueValueRenderer, geoLayer.FeatureClass as ITable);
                }
                if (geoLayer.Renderer is IClassBreaksRenderer) {
                    return Renderer.ClassBreaks.analyze(geoLayer.Renderer as IClassBreaksRenderer, geoLayer.FeatureClass as ITable);
                }
                return "Unsupported geo feature layer renderer.";
            }
            return "Unsupported feature layer type.";
        }

        public static object Analyze(ISymbol symbol) {
            return Symbol.analyze(symbol);
        }

        public static int[] RGBA(this IRgbColor col) {
            return new[] { col.Red, col.Green, col.Blue, col.Transparency };
        }

        /// <summary>
        /// Copies the packed RGB value and the transparency into a new RgbColor so the separate
        /// components can be read out of any IColor.
        /// </summary>
        public static int[] RGBA(this IColor col) {
            IRgbColor rgb = new RgbColor();
            rgb.RGB = col.RGB;
            rgb.Transparency = col.Transparency;
            return rgb.RGBA();
        }

        public static class Renderer {
            public static class ClassBreaks {
                public static object analyze(IClassBreaksRenderer renderer, ITable table) {
                    return new {
                        type = "ClassBreaks",
                        field = renderer.Field,
                        normalization = getNormalization(renderer),
                        minValue = renderer.MinimumBreak,
                        breaks = getBreaks(renderer, table)
                    };
                }

                /// <summary>
                /// Gives null when the renderer has no normalization interface or uses a
                /// normalization type other than the three listed.
                /// </summary>
                private static object getNormalization(IClassBreaksRenderer renderer) {
                    IDataNormalization n = renderer as IDataNormalization;
                    if (n == null)
                        return null;

                    string normType = "";
                    switch (n.NormalizationType) {
                        case esriDataNormalization.esriNormalizeByField:
                            normType = "Field";
                            break;
                        case esriDataNormalization.esriNormalizeByLog:
                            normType = "Log";
                            break;
                        case esriDataNormalization.esriNormalizeByPercentOfTotal:
                            normType = "PercentTotal";
                            break;
                        default:
                            return null;
                    }

                    return new {
                        type = normType,     // Field, Log, PercentTotal
                        field = n.NormalizationField,
                        total = n.NormalizationTotal
                    };
                }

                /// <summary>
                /// Each class gets its where clause from IRendererClasses. When that call throws,
                /// an equivalent clause is built from the field, the normalization and the
                /// neighbouring break values.
                /// </summary>
                private static object getBreaks(IClassBreaksRenderer renderer, ITable table) {
                    int n = renderer.BreakCount;
                    var lst = new System.Collections.Generic.List<object>(n);

                    IRendererClasses classes = renderer as IRendererClasses;
                    string field = renderer.Field;

                    for (int i = 0; i < n; i++) {
                        string cond;
                        try {
                            cond = classes.get_WhereClause(i, table);
                        } catch (Exception) {
                            string normField;
                            IDataNormalization dataNorm = renderer as IDataNormalization;
                            if (dataNorm == null) {
                                normField = field;
                            } else {
                                switch (dataNorm.NormalizationType) {
                                    case esriDataNormalization.esriNormalizeByField:
                                        // For example, field POP gives "POP / AREA" when
                                        // normalized by the field AREA, "LOG(POP)" for log, and
                                        // "POP / 5000 * 100" for percent of a total of 5000.
                                        normField = string.Format("{0} / {1}", field, dataNorm.NormalizationField);
                                        break;
                                    case esriDataNormalization.esriNormalizeByLog:
                                        normField = string.Format("LOG({0})", field);
                                        break;
                                    case esriDataNormalization.esriNormalizeByPercentOfTotal:
                                        normField = string.Format("{0} / {1} * 100", field, dataNorm.NormalizationTotal);
                                        break;
                                    default:
                                        normField = field;
                                        break;
                                }
                            }

                            double minValue;
                            double maxValue;
                            // The first class's lower bound lies 1% of MinimumBreak's size below it
                            // (1 below a minimum of 0), so the strict ">" test still includes the
                            // minimum. For example, a minimum of 10 gives 9.9 and -10 gives -10.1.
                            if (i == 0) {
                                minValue = renderer.MinimumBreak == 0 ? -1 : renderer.MinimumBreak - Math.Abs(renderer.MinimumBreak) * 0.01;
                            } else {
                                minValue = renderer.get_Break(i - 1);
                            }
                            // The last class's upper bound lies 1% of the break's size above it, so
                            // the top value stays inside the class. For example, a break of 50
                            // gives 50.5.
                            if (i == n - 1) {
                                maxValue = renderer.get_Break(i) + Math.Abs(renderer.get_Break(i)) * 0.01;
                            } else {
                                maxValue = renderer.get_Break(i);
                            }
                            // Invariant culture keeps a decimal point in the numbers whatever the
                            // user's locale. For example, breaks 10, 20, 50 with minimum 0 give
                            // "POP > -1 AND POP <= 10" for the first class and "POP > 20 AND POP
                            // <= 50.5" for the last.
                            cond = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} > {1} AND {0} <= {2}", normField, minValue, maxValue);
                        }

                        // Every clause, from the renderer or built above, goes through
                        // Util.adjustWhereExpression. The entry's minValue is the break value
                        // get_Break(i) of the class.
                        lst.Add(new {
                            whereExpr = Util.adjustWhereExpression(cond),
                            minValue = renderer.get_Break(i),
                            description = renderer.get_Description(i),
                            label = renderer.get_Label(i),
                            symbol = Symbol.analyze(renderer.get_Symbol(i))
                        });
                    }

                    return lst;
                }
            }

            public static class Simple {
                public static object analyze(ISimpleRenderer renderer) {
                    return Symbol.analyze(renderer.Symbol);
                }
            }

            public static class UniqueValue {
                public static object analyze(IUniqueValueRenderer renderer, ITable table) {
                    return new {
                        type = "UniqueValue",    // Unique Value Renderer
                        field = renderer.get_Field(0),
                        values = getValues(renderer, table),
                        defaultSymbol = getDefault(renderer)
                    };
                }

                /// <summary>
                /// Gives null when the renderer does not use a default symbol, so features matching
                /// no value have no described symbol.
                /// </summary>
                private static object getDefault(IUniqueValueRenderer renderer) {
                    if (!renderer.UseDefaultSymbol) {
                        return null;
                    } 
                    return new {
                        label = renderer.DefaultLabel,
                        symbol = Symbol.analyze(renderer.DefaultSymbol)
                    };
                }

                private static object getValues(IUniqueValueRenderer renderer, ITable table) {
                    int n = renderer.ValueCount;
                    IRendererClasses classes = renderer as IRendererClasses;

                    var lst = new System.Collections.Generic.List<object>(n);

                    string searchField = renderer.get_Field(0);

                    // Strips a table qualifier, e.g. "parcels.ZONE" becomes "ZONE", because the
                    // bare name is what FindField and the built clause use. A null or empty field
                    // is left as it is.
                    if (!String.IsNullOrEmpty(searchField))
                        searchField = searchField.Substring(searchField.LastIndexOf('.') + 1);

                    for (int i = 0; i < n; i++) {
                        string unormalized = renderer.get_Value(i);
                        string normalized;

                        try {
                            normalized = classes.get_WhereClause(i, table);
                        } catch (Exception) {
                            IField f = table.Fields.get_Field(table.FindField(searchField));
                            int vtype = f.VarType;
                            int precision = f.Precision;
                            var ftype = f.Type;

                            // Date and string values are quoted with embedded quotes doubled, e.g.
                            // O'Neil gives ZONE = 'O''Neil' and a null value gives ZONE = ''; any
                            // other type is inserted as written, e.g. ZONE = 3.
                            if (ftype == esriFieldType.esriFieldTypeDate || ftype == esriFieldType.esriFieldTypeString) {
                                normalized = string.Format("{0} = '{1}'", searchField, (unormalized ?? "").Replace("'", "''"));
                            } else {
                                normalized = string.Format("{0} = {1}", searchField, unormalized);
                            }
                        }

                        // Label, description and symbol are looked up by the value string rather
                        // than by index.
                        lst.Add(new {
                            value = unormalized,
                            whereExpr = Util.adjustWhereExpression(normalized),
                            label = renderer.get_Label(unormalized),
                            description = renderer.get_Description(unormalized),
                            symbol = Symbol.analyze(renderer.get_Symbol(unormalized))
                        });
                    }

                    return lst;
                }

                /// <summary>
                /// Builds one adjusted clause per renderer class with no fallback, so an exception
                /// from get_WhereClause goes to the caller.
                /// </summary>
                private static object getWhereClauses(IUniqueValueRenderer renderer, ITable table) {
                    IRendererClasses classes = renderer as IRendererClasses;
                    int n = classes.ClassCount;
                    var lst = new System.Collections.Generic.List<string>(n);
                    for (int i = 0; i < n; i++) {
                        string normalized = Util.adjustWhereExpression(classes.get_WhereClause(i, table));
                        lst.Add(normalized);
                    }
                    return lst;
                }
            }
        }

        public static class Symbol {
            /// <summary>
            /// Marker, then line, then fill is tested, and the first kind that matches decides the
            /// description.
            /// </summary>
            public static object analyze(ISymbol symbol) {
                if (symbol is IMarkerSymbol) {
                    return Marker.analyze(symbol as IMarkerSymbol);
                }
                if (symbol is ILineSymbol) {
                    return Line.analyze(symbol as ILineSymbol);
                }
                if (symbol is IFillSymbol) {
                    return Fill.analyze(symbol as IFillSymbol);
                }
                return "Unsupported symbol.";
            }

            public static class Fill {
                public static object analyze(IFillSymbol symbol) {
                    // A null colour becomes null instead of a colour array, for both the fill and
                    // the outline.
                    return new {
                        fill = symbol.Color.NullColor ? null : Symbology.RGBA(symbol.Color),
                        outline = symbol.Outline.Color.NullColor ? null : Symbology.RGBA(symbol.Outline.Color),
                        outlineWidth = symbol.Outline.Width
                    };
                }
            }

            public static class Line {
                public static object analyze(ILineSymbol symbol) {
                    return new {
                        line = symbol.Color.NullColor ? null : Symbology.RGBA(symbol.Color),
                        width = symbol.Width
                    };
                }
            }

            public static class Marker {
                public static object analyze(IMarkerSymbol symbol) {
                    // Only circle and square simple markers are described inline; other simple
                    // styles and all other marker kinds fall through to the picture export below.
                    if (symbol is ISimpleMarkerSymbol) {
                        ISimpleMarkerSymbol simple = symbol as ISimpleMarkerSymbol;
                        if (simple.Style == esriSimpleMarkerStyle.esriSMSCircle ||
                            simple.Style == esriSimpleMarkerStyle.esriSMSSquare) {
                            return new {
                                type = "simple",                // Simple marker
                                shape = simple.Style == esriSimpleMarkerStyle.esriSMSCircle ? "circle" : "box",
                                size = simple.Size,
                                fill = Symbology.RGBA(simple.Color),
                                outlineWidth = simple.Outline ? simple.OutlineSize : 0,
                                outline = simple.Outline ? Symbology.RGBA(simple.OutlineColor) : new int[4]
                            };
                        }
                    }
                    // Holds the icon file name, e.g. "symbol_<hash>.png", or null if saving
                    // failed. It is reported with the directory "/<user hash>/<map
                    // folder>/uploadedSymbols".
                    string path = IconExporter.ExportMarkerSymbol(symbol);
                    return new {
                        type = "picture",   // Unsupported marker, convert to picture
                        dir = string.Format("/{0}/{1}/{2}", Symbology.CurrentUserHash, Symbology.CurrentMapResourceFolderName, Symbology.SymbolUploadDirName),
                        width = symbol.Size,
                        icon = path
                    };
                }
            }
        }        
    }
}
