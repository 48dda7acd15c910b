// Replacement for the JSON part of the maker's QXLib library (not served by any registry): a
// query's rows as JSON, and helpers that read JSON values.
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QXLib
{
    public class QXJsonOption
    {
        public string SQL { get; set; } = "";
        public bool NullAsEmptyString { get; set; }
        public IEnumerable<(string, object?)>? SqlParameters { get; set; }
    }

    public static class QXJson
    {
        /// <summary>
        /// Null when the query gives no row; else the first row's columns and "rows", every row
        /// as an object.
        /// </summary>
        public static async Task<JsonObject?> FromSQLAsync(Action<QXJsonOption> option, QXDB qxdb)
        {
            var o = new QXJsonOption();
            option(o);
            var rows = new JsonArray();
            await using (var dr = await qxdb.GetDataReaderAsync(o.SQL, o.SqlParameters))
            {
                while (await dr.ReadAsync())
                {
                    var row = new JsonObject();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        object value = dr.GetValue(i);
                        row[dr.GetName(i)] = value is DBNull
                            ? (o.NullAsEmptyString ? "" : null)
                            : JsonSerializer.SerializeToNode(value);
                    }
                    rows.Add(row);
                }
            }
            if (rows.Count == 0) return null;
            var result = rows[0]!.DeepClone().AsObject();
            result["rows"] = rows;
            // Parsed again, so every value reads back like one from a JSON text.
            return JsonNode.Parse(result.ToJsonString())!.AsObject();
        }
    }
}

namespace QXLib.Extensions
{
    public static class QXJsonNode
    {
        public static string? ToString(JsonNode? node)
        {
            if (node == null) return null;
            if (node is JsonValue v && v.TryGetValue(out string? s)) return s;
            return node.ToJsonString();
        }

        public static bool? ToBool(this JsonNode? node)
        {
            if (node is not JsonValue v) return null;
            if (v.TryGetValue(out bool b)) return b;
            if (v.TryGetValue(out double d)) return d != 0;
            if (v.TryGetValue(out string? s) && bool.TryParse(s, out b)) return b;
            return null;
        }

        public static int? ToInt(this JsonNode? node)
        {
            if (node is not JsonValue v) return null;
            if (v.TryGetValue(out int n)) return n;
            if (v.TryGetValue(out string? s) && int.TryParse(s, out n)) return n;
            return null;
        }
    }

    /// <summary>
    /// A list that threads share: each change swaps in a new immutable list.
    /// </summary>
    public class QXImmutableList<T>
    {
        private ImmutableList<T> List = ImmutableList<T>.Empty;

        public ImmutableList<T> Values => List;

        private void Update(Func<ImmutableList<T>, ImmutableList<T>> change)
        {
            ImmutableInterlocked.Update(ref List, change);
        }

        public void Add(T item) => Update(l => l.Add(item));

        public void Remove(T item) => Update(l => l.Remove(item));

        public void Replace(T oldItem, T newItem) => Update(l => l.Replace(oldItem, newItem));

        public void Clear() => Update(l => l.Clear());

        public void RemoveAll(Predicate<T> match) => Update(l => l.RemoveAll(match));

        public void AddOrUpdate(Predicate<T> match, T item)
        {
            Update(l => l.FindIndex(match) is int i && i >= 0 ? l.SetItem(i, item) : l.Add(item));
        }
    }
}
