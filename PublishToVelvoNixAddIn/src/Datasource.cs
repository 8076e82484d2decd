using System.Collections.Generic;

namespace PublishToVelvoNixAddIn
{
    /// <summary>
    /// The names DataExporter has exported in the current publish, so each is exported once.
    /// </summary>
    public static class Datasource
    {
        public static List<string> existing_datasource = new List<string>();
    }
}
