// Replacement for the database part of the maker's QXLib library (not served by any registry):
// one PostgreSQL connection per QXDB through Npgsql, readers, transactions and simple inserts.
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace QXLib
{
    public enum QXDBServer
    {
        None = 0,
        PostgreSQL = 1
    }

    public enum QXDBType
    {
        Int64 = 1
    }

    /// <summary>
    /// Connection settings that the start fills in.
    /// </summary>
    public static class QXVar
    {
        public static string? SQLConnectionString { get; set; }
        public static QXDBServer DefaultDBServer { get; set; } = QXDBServer.None;
    }

    public class QXDB : IDisposable
    {
        private readonly NpgsqlConnection Connection;
        internal NpgsqlTransaction? Transaction { get; private set; }

        public QXDB() : this(QXVar.SQLConnectionString!, QXVar.DefaultDBServer)
        {
        }

        public QXDB(string connectionString, QXDBServer server)
        {
            ArgumentNullException.ThrowIfNull(connectionString, nameof(connectionString));
            Connection = new NpgsqlConnection(connectionString);
            Connection.Open();
        }

        internal NpgsqlCommand CreateCommand(string sql, IEnumerable<(string, object?)>? parameters)
        {
            var cmd = new NpgsqlCommand(sql, Connection, Transaction);
            foreach (var (name, value) in parameters ?? [])
            {
                // Strings go untyped, so PostgreSQL takes the type of the column they meet.
                var p = new NpgsqlParameter { ParameterName = name.TrimStart('@'), Value = value ?? DBNull.Value };
                if (value is string) p.NpgsqlDbType = NpgsqlDbType.Unknown;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        public DbDataReader GetDataReader(string sql, IEnumerable<(string, object?)>? parameters = null)
        {
            using var cmd = CreateCommand(sql, parameters);
            return cmd.ExecuteReader();
        }

        public async Task<DbDataReader> GetDataReaderAsync(string sql, IEnumerable<(string, object?)>? parameters = null)
        {
            await using var cmd = CreateCommand(sql, parameters);
            return await cmd.ExecuteReaderAsync();
        }

        public void BeginTransaction()
        {
            Transaction = Connection.BeginTransaction();
        }

        public void Commit()
        {
            Transaction?.Commit();
            Transaction = null;
        }

        public void Rollback()
        {
            Transaction?.Rollback();
            Transaction = null;
        }

        public QXMakeSQL GetMakeSQL(string table)
        {
            return new QXMakeSQL(this, table);
        }

        public void Dispose()
        {
            Transaction?.Dispose();
            Connection.Dispose();
        }
    }

    /// <summary>
    /// Collects column values and inserts them as one row, in the transaction that the QXDB holds
    /// when it runs.
    /// </summary>
    public class QXMakeSQL
    {
        private readonly QXDB DB;
        private readonly string Table;
        private readonly List<(string Column, object? Value, QXDBType? Type)> Values = [];

        internal QXMakeSQL(QXDB db, string table)
        {
            DB = db;
            Table = table;
        }

        public void Add(string column, object? value)
        {
            Values.Add((column, value, null));
        }

        public void Add(string column, object? value, QXDBType type)
        {
            Values.Add((column, value, type));
        }

        public async Task<int> ExecInsertAsync()
        {
            var names = Values.Select((v, i) => "@p" + i);
            string sql = $"insert into {Table} ({string.Join(",", Values.Select(v => v.Column))}) values ({string.Join(",", names)})";
            await using var cmd = DB.CreateCommand(sql, Values.Select((v, i) => ("p" + i, v.Value)));
            for (int i = 0; i < Values.Count; i++)
            {
                if (Values[i].Type == QXDBType.Int64) cmd.Parameters[i].NpgsqlDbType = NpgsqlDbType.Bigint;
            }
            return await cmd.ExecuteNonQueryAsync();
        }
    }

    public static class QXDBRow
    {
        private static object GetValue(DbDataReader dr, string name)
        {
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (string.Equals(dr.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return dr.GetValue(i);
            }
            throw new IndexOutOfRangeException("Column " + name + " not found");
        }

        public static int GetFieldValueInt(ref DbDataReader dr, string name)
        {
            var value = GetValue(dr, name);
            return value is DBNull ? 0 : Convert.ToInt32(value);
        }

        public static string GetFieldValueString(ref DbDataReader dr, string name)
        {
            var value = GetValue(dr, name);
            return value is DBNull ? "" : value.ToString() ?? "";
        }
    }

    public static class QXSQLHelper
    {
        public static string MakeLimitOffsetSQL(int pageIndex, int pageSize, QXDBServer server)
        {
            return server == QXDBServer.PostgreSQL ? $" limit {pageSize} offset {pageIndex * pageSize}" : "";
        }
    }
}
