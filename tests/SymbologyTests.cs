/*
 * Builds an in-memory point, line or polygon layer around a given renderer and passes it to
 * Symbology.Analyze, then reads the description back by property name. SymbologyTests checks
 * simple, unique value and class breaks renderers, and that any other renderer is refused.
 * GcStylesTests passes the same description to GcStyles.AnalyzeSymbology and parses the result as
 * a JSON array with one entry per class. The Layer, Rgb and Fill helpers are shared by both test
 * classes.
 */
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using Newtonsoft.Json.Linq;
using PublishToVelvoNixAddIn;
using Xunit;

namespace Tests
{
    public class SymbologyTests
    {
        /// <summary>
        /// Gives the layer a string NAME field and an integer POP field; the unique value tests
        /// depend on these types to decide whether a value is quoted in its where expression.
        /// </summary>
        internal static FeatureLayerClass Layer(object renderer, esriGeometryType shape = esriGeometryType.esriGeometryPoint)
        {
            var fields = new FieldsClass();
            fields.AddField(new FieldClass() { Name = "NAME", Type = esriFieldType.esriFieldTypeString });
            fields.AddField(new FieldClass() { Name = "POP", Type = esriFieldType.esriFieldTypeInteger });
            var workspace = new WorkspaceClass(System.IO.Path.GetTempPath());
            return new FeatureLayerClass() { Name = "towns", Renderer = renderer, FeatureClass = new FeatureClass(workspace, "towns", shape, fields) };
        }

        /// <summary>
        /// The transparency becomes the fourth colour component in the output, so Rgb(1, 2, 3)
        /// reads back as [1, 2, 3, 255] and Rgb(10, 20, 30, 128) as [10, 20, 30, 128].
        /// </summary>
        internal static RgbColor Rgb(int red, int green, int blue, byte transparency = 255)
        {
            return new RgbColor() { Red = red, Green = green, Blue = blue, Transparency = transparency };
        }

        /// <summary>
        /// Only the red channel varies between fills, so each class's symbol can be identified from
        /// its output, for example Fill(9) reads back as [9, 0, 0, 255].
        /// </summary>
        internal static SimpleFillSymbolClass Fill(int red)
        {
            return new SimpleFillSymbolClass() { Color = Rgb(red, 0, 0), Outline = new SimpleLineSymbolClass() { Color = Rgb(0, 0, 0), Width = 1 } };
        }

        private static object analyze(object renderer)
        {
            return Symbology.Analyze(Layer(renderer));
        }

        [Fact]
        public void SimpleRendererDescribesCircleAndSquareMarkers()
        {
            // The square sets OutlineSize and OutlineColor but not Outline, and it is expected to
            // report an outline width of 0 and an all-zero outline colour, so the Outline flag
            // decides whether an outline is described.
            var circle = analyze(new SimpleRendererClass() { Symbol = new SimpleMarkerSymbolClass() { Style = esriSimpleMarkerStyle.esriSMSCircle, Size = 8, Color = Rgb(10, 20, 30, 128), Outline = true, OutlineSize = 2, OutlineColor = Rgb(1, 2, 3) } });
            var square = analyze(new SimpleRendererClass() { Symbol = new SimpleMarkerSymbolClass() { Style = esriSimpleMarkerStyle.esriSMSSquare, Size = 6, Color = Rgb(4, 5, 6), OutlineSize = 2, OutlineColor = Rgb(1, 2, 3) } });

            Assert.Equal("simple", circle.getProperty<string>("type"));
            Assert.Equal("circle", circle.getProperty<string>("shape"));
            Assert.Equal(8.0, circle.getProperty<double>("size"));
            Assert.Equal(new[] { 10, 20, 30, 128 }, circle.getProperty<int[]>("fill"));
            Assert.Equal(new[] { 1, 2, 3, 255 }, circle.getProperty<int[]>("outline"));
            Assert.Equal(2.0, circle.getProperty<double>("outlineWidth"));
            // The square marker style is reported as "box", not "square".
            Assert.Equal("box", square.getProperty<string>("shape"));
            Assert.Equal(0.0, square.getProperty<double>("outlineWidth"));
            Assert.Equal(new int[4], square.getProperty<int[]>("outline"));
        }

        [Fact]
        public void SimpleRendererDescribesLineAndFillSymbolsAndRejectsOtherRenderers()
        {
            var line = analyze(new SimpleRendererClass() { Symbol = new SimpleLineSymbolClass() { Color = Rgb(0, 128, 255), Width = 3 } });
            var fillSymbol = Fill(9);
            // Setting NullColor on the fill colour is expected to produce a null fill, while the
            // outline is still described.
            fillSymbol.Color.NullColor = true;
            var fill = analyze(new SimpleRendererClass() { Symbol = fillSymbol });

            Assert.Equal(new[] { 0, 128, 255, 255 }, line.getProperty<int[]>("line"));
            Assert.Equal(3.0, line.getProperty<double>("width"));
            Assert.Null(fill.getProperty("fill"));
            Assert.Equal(new[] { 0, 0, 0, 255 }, fill.getProperty<int[]>("outline"));
            Assert.Equal(1.0, fill.getProperty<double>("outlineWidth"));
            // For a renderer of no recognised class, Analyze returns this message string instead
            // of a description.
            Assert.Equal("Unsupported geo feature layer renderer.", analyze(new object()));
        }

        [Fact]
        public void UniqueValueBuildsWhereExpressionsByFieldTypeAndKeepsTheDefaultSymbol()
        {
            var byName = new UniqueValueRendererClass() { UseDefaultSymbol = true, DefaultLabel = "others", DefaultSymbol = Fill(3) };
            // Only the last part of a qualified field name is kept, so "db.owner.NAME" becomes
            // NAME in the expression, and the apostrophe in O'Brien is doubled inside the quotes.
            byName.set_Field(0, "db.owner.NAME");
            byName.AddValue("O'Brien", "Irish", Fill(1));
            var byPop = new UniqueValueRendererClass();
            byPop.set_Field(0, "POP");
            byPop.AddValue("42", "answer", Fill(2));

            var named = analyze(byName);
            var value = named.getProperty<System.Collections.Generic.List<object>>("values").Single();
            var numeric = analyze(byPop);

            Assert.Equal("UniqueValue", named.getProperty<string>("type"));
            Assert.Equal("NAME = 'O''Brien'", value.getProperty<string>("whereExpr"));
            Assert.Equal("Irish", value.getProperty<string>("label"));
            Assert.Equal(new[] { 1, 0, 0, 255 }, value.getProperty("symbol").getProperty<int[]>("fill"));
            Assert.Equal("others", named.getProperty("defaultSymbol").getProperty<string>("label"));
            Assert.Equal(new[] { 3, 0, 0, 255 }, named.getProperty("defaultSymbol").getProperty("symbol").getProperty<int[]>("fill"));
            Assert.Equal("POP = 42", numeric.getProperty<System.Collections.Generic.List<object>>("values").Single().getProperty<string>("whereExpr"));
            // byPop never sets UseDefaultSymbol, so no default entry is described for it.
            Assert.Null(numeric.getProperty("defaultSymbol"));
        }

        /// <summary>
        /// Each normalization type replaces the field in the break expressions: a ratio to
        /// NormalizationField, LOG() of the field, or a percentage of NormalizationTotal (1000
        /// here). With no normalization, no normalization entry is reported.
        /// </summary>
        [Theory]
        [InlineData(esriDataNormalization.esriNormalizeByNothing, null, "POP")]
        [InlineData(esriDataNormalization.esriNormalizeByField, "Field", "POP / AREA")]
        [InlineData(esriDataNormalization.esriNormalizeByLog, "Log", "LOG(POP)")]
        [InlineData(esriDataNormalization.esriNormalizeByPercentOfTotal, "PercentTotal", "POP / 1000 * 100")]
        public void ClassBreaksFallBackToRangesOverTheNormalizedField(esriDataNormalization type, string normalization, string expr)
        {
            var renderer = new ClassBreaksRendererClass() { Field = "POP", MinimumBreak = 10, NormalizationType = type, NormalizationField = "AREA", NormalizationTotal = 1000 };
            renderer.AddBreak(20, "small", Fill(1));
            renderer.AddBreak(50, "large", Fill(2));

            var result = analyze(renderer);
            var breaks = result.getProperty<System.Collections.Generic.List<object>>("breaks");

            Assert.Equal("ClassBreaks", result.getProperty<string>("type"));
            Assert.Equal(normalization, result.getProperty("normalization") == null ? null : result.getProperty("normalization").getProperty<string>("type"));
            // The first class starts just below MinimumBreak and the last class ends just above
            // the top break, shifted outward by 1% of each value: 10 becomes 9.9 and 50 becomes
            // 50.5. Inner boundaries are used unchanged, so the value 20 falls in the first class
            // only.
            Assert.Equal(expr + " > 9.9 AND " + expr + " <= 20", breaks[0].getProperty<string>("whereExpr"));
            Assert.Equal(expr + " > 20 AND " + expr + " <= 50.5", breaks[1].getProperty<string>("whereExpr"));
            Assert.Equal("large", breaks[1].getProperty<string>("label"));
        }

        [Fact]
        public void ClassBreaksKeepANegativeMinimumAndTopInsideTheirClasses()
        {
            // With negative values, the shift still moves outward by 1% of the magnitude: -10
            // becomes -10.1 and -2 becomes -1.98, so both end values stay inside their classes.
            var renderer = new ClassBreaksRendererClass() { Field = "POP", MinimumBreak = -10 };
            renderer.AddBreak(-5, "low", Fill(1));
            renderer.AddBreak(-2, "high", Fill(2));

            var breaks = analyze(renderer).getProperty<System.Collections.Generic.List<object>>("breaks");

            Assert.Equal("POP > -10.1 AND POP <= -5", breaks[0].getProperty<string>("whereExpr"));
            Assert.Equal("POP > -5 AND POP <= -1.98", breaks[1].getProperty<string>("whereExpr"));
        }
    }

    /// <summary>
    /// Checks the per-class entries that GcStyles produces for each geometry type: the where
    /// expression, the label and the symbol properties.
    /// </summary>
    public class GcStylesTests
    {
        [Fact]
        public void AnalyzeSymbologyGivesOneEntryPerClassWithWhereAndLabel()
        {
            var unique = new UniqueValueRendererClass() { UseDefaultSymbol = true, DefaultLabel = "others", DefaultSymbol = SymbologyTests.Fill(3) };
            unique.set_Field(0, "NAME");
            unique.AddValue("a", "A", SymbologyTests.Fill(1));
            unique.AddValue("b", "B", SymbologyTests.Fill(2));
            var breaks = new ClassBreaksRendererClass() { Field = "POP", MinimumBreak = 10 };
            breaks.AddBreak(20, "small", new SimpleLineSymbolClass() { Color = SymbologyTests.Rgb(1, 1, 1), Width = 2 });
            var simple = new SimpleRendererClass() { Symbol = new SimpleMarkerSymbolClass() { Style = esriSimpleMarkerStyle.esriSMSCircle, Size = 5, Color = SymbologyTests.Rgb(9, 9, 9) } };

            var polygons = style("polygon", unique, esriGeometryType.esriGeometryPolygon);
            var lines = style("line", breaks, esriGeometryType.esriGeometryPolyline);
            var points = style("point", simple, esriGeometryType.esriGeometryPoint);

            // Two unique values plus the default symbol make three entries; the default comes last
            // and has no where expression.
            Assert.Equal(3, polygons.Count);
            Assert.Equal("NAME = 'b'", (string)polygons[1]["whereExpr"]);
            Assert.Equal("B", (string)polygons[1]["label"]);
            Assert.Equal(new[] { 2, 0, 0, 255 }, polygons[1]["fill"].ToObject<int[]>());
            Assert.Null(polygons[2]["whereExpr"]);
            Assert.Equal("others", (string)polygons[2]["label"]);
            Assert.Single(lines);
            // With a single break, 20 is also the top break, so it is raised by 1% to 20.2.
            Assert.Equal("POP > 9.9 AND POP <= 20.2", (string)lines[0]["whereExpr"]);
            Assert.Equal(2.0, (double)lines[0]["width"]);
            Assert.Single(points);
            Assert.Equal("circle", (string)points[0]["shape"]);
            // A simple renderer yields a single entry with no label.
            Assert.Null(points[0]["label"]);
        }

        /// <summary>
        /// Runs the layer through Symbology.Analyze and then GcStyles, so these tests cover both
        /// steps together.
        /// </summary>
        private static JArray style(string geometryType, object renderer, esriGeometryType shape)
        {
            return JArray.Parse(GcStyles.AnalyzeSymbology(geometryType, Symbology.Analyze(SymbologyTests.Layer(renderer, shape))));
        }
    }
}
