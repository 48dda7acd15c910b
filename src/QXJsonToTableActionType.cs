/*
 * Enumerates Create, Update, Delete and Cancel actions as explicit integers, with None as zero.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;

using QXLib;

namespace CYTEVIO
{
    public enum QXJsonToTableActionType
    {
        None = 0,
        Create = 1,
        Update = 2,
        Delete = 3,
        Cancel = 4
    }

}
