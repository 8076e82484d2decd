using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace PublishToVelvoNixAddIn
{
    /// <summary>
    /// Lists the map's feature layers and describes the checked ones for publishing.
    /// </summary>
    public static class Layers
    {
        /// <summary>
        /// The map's feature layers in map order; other layers are skipped.
        /// </summary>
        public static List<ILayer> ListLayers(IMap map)
        {
            var layers = new List<ILayer>();
            for (int i = 0; i < map.LayerCount; i++)
            {
                ILayer layer = map.get_Layer(i);
                if (layer is IFeatureLayer)
                    layers.Add(layer);
            }
            return layers;
        }

        /// <summary>
        /// One object per checked layer with its name, exported data source, geometry type,
        /// symbology and bounds. A layer with an unsupported symbology or a failed export is
        /// reported as a warning and left out.
        /// </summary>
        public static List<object> GetLayers(IMap map, LayerList layerList, PublishTask task, Action<ControlSync.TaskEventType, PublishTask> raiseTaskEvent)
        {
            // The files of the last publish were removed, so every layer is exported afresh.
            Datasource.existing_datasource.Clear();
            var result = new List<object>();
            foreach (ILayer layer in ListLayers(map))
            {
                if (!layerList.IsChecked(layer))
                    continue;

                task.Message = String.Format("Processing layer {0}.", layer.Name);
                raiseTaskEvent(ControlSync.TaskEventType.Progress, task);

                IFeatureLayer featureLayer = layer as IFeatureLayer;
                string warning = null;
                string datasource = null;
                // Symbology comes first, so a layer that can't be styled is not exported.
                object symbology = Symbology.Analyze(featureLayer);
                if (symbology is string)
                {
                    warning = symbology as string;
                }
                else
                {
                    datasource = DataExporter.PackFeatureLayer(featureLayer, DataExporter.ExportTo.ShapefileGP);
                    if (datasource == null)
                        warning = "Cannot export the layer's data.";
                }

                if (warning != null)
                {
                    raiseTaskEvent(ControlSync.TaskEventType.Warning, new PublishTask()
                    {
                        Name = String.Format("Layer {0} left out", layer.Name),
                        Status = PublishTask.PublishTaskStatus.Warning,
                        Message = warning
                    });
                    continue;
                }

                IEnvelope bounds = layer.AreaOfInterest;
                result.Add(new
                {
                    name = layer.Name,
                    datasource = datasource,
                    geometryType = getGeometryType(featureLayer.FeatureClass.ShapeType),
                    symbology = symbology,
                    bounds = new
                    {
                        x_min = bounds.XMin,
                        x_max = bounds.XMax,
                        y_min = bounds.YMin,
                        y_max = bounds.YMax
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Multipoints count as points; any other shape type gives null.
        /// </summary>
        private static string getGeometryType(esriGeometryType shapeType)
        {
            switch (shapeType)
            {
                case esriGeometryType.esriGeometryPoint:
                case esriGeometryType.esriGeometryMultipoint:
                    return "point";
                case esriGeometryType.esriGeometryPolyline:
                    return "line";
                case esriGeometryType.esriGeometryPolygon:
                    return "polygon";
                default:
                    return null;
            }
        }
    }
}
