// Stand-in for the ArcObjects esriSystem library of the host program (ArcGIS), which can't be had
// here: the types and members that the add-in, the host stand-in and the tests use, and no more.
using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.esriSystem
{
    public interface IUID
    {
        object Value { get; set; }
    }

    public interface UID : IUID
    {
    }

    public class UIDClass : UID
    {
        public object Value { get; set; }
    }

    public enum esriUnits
    {
        esriUnknownUnits = 0,
        esriInches = 1,
        esriPoints = 2,
        esriFeet = 3,
        esriYards = 4,
        esriMiles = 5,
        esriNauticalMiles = 6,
        esriMillimeters = 7,
        esriCentimeters = 8,
        esriMeters = 9,
        esriKilometers = 10,
        esriDecimalDegrees = 11,
        esriDecimeters = 12
    }

    public interface IObjectCopy
    {
        object Copy(object pInObject);
    }

    /// <summary>
    /// Hands back the same object: the stand-in's symbols are only read, never drawn.
    /// </summary>
    public class ObjectCopyClass : IObjectCopy
    {
        public object Copy(object pInObject)
        {
            return pInObject;
        }
    }

    public interface IPropertySet
    {
        void GetAllProperties(out object names, out object values);
    }

    public class PropertySetClass : IPropertySet
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public void SetProperty(string name, object value)
        {
            properties[name] = value;
        }

        public void GetAllProperties(out object names, out object values)
        {
            names = new List<string>(properties.Keys).ToArray();
            values = new List<object>(properties.Values).ToArray();
        }
    }

    public enum esriExtensionState
    {
        esriESEnabled = 1,
        esriESDisabled = 2,
        esriESUnavailable = 4
    }

    public interface IExtension
    {
        string Name { get; }
        void Startup(ref object initializationData);
        void Shutdown();
    }

    public interface IExtensionConfig
    {
        string Description { get; }
        string ProductName { get; }
        esriExtensionState State { get; set; }
    }
}
