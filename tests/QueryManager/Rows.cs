using System.Collections.Generic;
using PME.Contracts.QueryManager;

namespace PME.Tests.QueryManager
{
    /// <summary>
    /// Builds metadata rows from a source and field name/value pairs.
    /// </summary>
    internal static class Rows
    {
        public static MetadataRow Row(string source, params object[] fields)
        {
            var row = new MetadataRow { Source = source, Fields = new Dictionary<string, object>() };
            for (var i = 0; i < fields.Length; i += 2)
            {
                row.Fields[(string)fields[i]] = fields[i + 1];
            }
            return row;
        }
    }
}
