/*
 * Holds one named table data entry with an optional list of key/value properties.
 */
using System.Collections.Generic;
using CYTEVIO;

namespace CYTEVIO
{
    public class QXFormTableDataItem
    {
        public string Name { get; set; } = "";
        public List<KeyValuePair<string, object>>? Properties { get; set; }

    }
}
