// Stand-in for the maker's data access library (BrareRio.DataAccess): connection settings and a
// data service whose every connection is served by the SQL Server stand-in in stubs/SqlServer.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using BrareRio.DataAccess.Schema;
using BrareRio.StandIns.SqlServer;

namespace BrareRio.DataAccess
{
    public enum DriverType { Microsoft }

    public enum DatabaseType { SQL_Server }

    public enum IsolationLevel { ReadUncommitted }

    public enum DbObjectType
    {
        Column,
        Table,
        View,
        Procedure,
        Function,
        CreateTableStatement,
        Sequence,
        Synonym,
        Trigger,
        PrimaryKey,
        ForeignKey,
        Check,
        UniqueKey,
        Index
    }

    public sealed class DbConnectionInfo
    {
        public DbConnectionInfo(DriverType driverType, DatabaseType databaseType, string server, string database, string userId,
            string password, string port, string instance, string schema, string options)
        {
            DriverType = driverType;
            DatabaseType = databaseType;
            Server = server;
            Database = database;
            UserId = userId;
            Password = password;
        }

        public DriverType DriverType { get; }

        public DatabaseType DatabaseType { get; }

        /// <summary>For the stand-in, the folder that holds the server's database files.</summary>
        public string Server { get; }

        public string Database { get; }

        public string UserId { get; }

        public string Password { get; }

        /// <summary>Seconds a command may run; the stand-in answers at once and keeps it only.</summary>
        public int CommandTimeout { get; set; }
    }

    /// <summary>The server and version a schema was read from.</summary>
    public sealed class DataSourceVersion
    {
        internal DataSourceVersion(DatabaseType databaseType)
        {
            DatabaseType = databaseType;
        }

        public DatabaseType DatabaseType { get; }
    }

    public static class DataServiceFactory
    {
        public static DataService GetDataService(DbConnectionInfo connectionInfo)
        {
            return new DataService(connectionInfo);
        }
    }

    /// <summary>Runs SQL over one connection, with at most one open transaction.</summary>
    public sealed class DataService : IDisposable
    {
        internal DataService(DbConnectionInfo connectionInfo)
        {
            ConnectionInfo = connectionInfo;
            Session = new Session(connectionInfo.Server, connectionInfo.Database);
        }

        public DbConnectionInfo ConnectionInfo { get; }

        internal Session Session { get; }

        public DataTable GetDataTable(string sql)
        {
            Session.Execute(sql, null, out Rowset result);
            return ToDataTable(result ?? new Rowset());
        }

        /// <summary>
        /// The behavior flags are ignored here, and every row is read into memory before the reader
        /// is returned, whereas a SQL Server data reader fetches rows as Read is called and applies
        /// flags such as CloseConnection.
        /// </summary>
        public IDataReader GetDataReader(string sql, CommandBehavior behavior)
        {
            return new StandInDataReader(GetDataTable(sql));
        }

        public int ExecuteNonQuery(string sql)
        {
            return Session.Execute(sql, null, out _);
        }

        internal int ExecuteNonQuery(string sql, IDictionary<string, object> parameters)
        {
            return Session.Execute(sql, parameters, out _);
        }

        /// <summary>
        /// The isolation level is not passed on, so the session starts the same kind of transaction
        /// for any value; on SQL Server, ReadUncommitted lets reads see other transactions'
        /// uncommitted changes.
        /// </summary>
        public void BeginTransaction(IsolationLevel isolationLevel)
        {
            if (Session.InTransaction) throw new InvalidOperationException("A transaction is already open on this connection.");
            Session.BeginTransaction();
        }

        public void CommitTransaction()
        {
            if (!Session.InTransaction) throw new InvalidOperationException("No transaction is open on this connection.");
            Session.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            if (!Session.InTransaction) throw new InvalidOperationException("No transaction is open on this connection.");
            Session.RollbackTransaction();
        }

        public void EnableConstraint(Schema.Constraint constraint)
        {
            ExecuteNonQuery($"ALTER TABLE {DataUtil.Bracket(constraint.TableName)} WITH CHECK CHECK CONSTRAINT {DataUtil.Bracket(constraint.Name)}");
        }

        public void EnableIndex(Schema.Index index)
        {
            ExecuteNonQuery($"ALTER INDEX {DataUtil.Bracket(index.Name)} ON {DataUtil.Bracket(index.TableName)} REBUILD");
        }

        public void EnableTrigger(Trigger trigger)
        {
            ExecuteNonQuery($"ALTER TABLE {DataUtil.Bracket(trigger.TableName)} ENABLE TRIGGER {DataUtil.Bracket(trigger.Name)}");
        }

        /// <summary>A transaction still open is rolled back, as closing a connection does.</summary>
        public void Dispose()
        {
            if (Session.InTransaction) Session.RollbackTransaction();
        }

        private static DataTable ToDataTable(Rowset rowset)
        {
            var table = new DataTable();
            for (int i = 0; i < rowset.Names.Count; i++)
            {
                string name = rowset.Names[i];
                if (name.Length == 0 || table.Columns.Contains(name)) name = "Column" + (i + 1);
                DataColumn column = table.Columns.Add(name, SqlValues.ClrType(rowset.Types[i]));
                column.ExtendedProperties[StandInDataReader.SqlTypeKey] = rowset.Types[i];
            }
            foreach (object[] row in rowset.Rows)
                table.Rows.Add(row.Select((value, i) => value == null ? DBNull.Value : SqlValues.Convert(value, rowset.Types[i])).ToArray());
            return table;
        }
    }

    public static class DataUtil
    {
        /// <summary>Brackets each part of a name that is not bracketed yet: dbo.X becomes [dbo].[X].</summary>
        public static string EscapeObjectName(DataSourceSchema schema, string name)
        {
            return string.Join(".", name.Split('.').Select(part =>
                part.StartsWith("[") && part.EndsWith("]") ? part : Bracket(part)));
        }

        internal static string Bracket(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }

    /// <summary>A reader over a result that reports SQL Server's type names, as SQL Server's readers do.</summary>
    internal sealed class StandInDataReader : DbDataReader
    {
        internal const string SqlTypeKey = "SqlType";
        private readonly DataTable m_Table;
        private readonly DataTableReader m_Reader;

        public StandInDataReader(DataTable table)
        {
            m_Table = table;
            m_Reader = table.CreateDataReader();
        }

        public override string GetDataTypeName(int ordinal) => (string)m_Table.Columns[ordinal].ExtendedProperties[SqlTypeKey];
        public override object this[int ordinal] => m_Reader[ordinal];
        public override object this[string name] => m_Reader[name];
        public override int Depth => m_Reader.Depth;
        public override int FieldCount => m_Reader.FieldCount;
        public override bool HasRows => m_Reader.HasRows;
        public override bool IsClosed => m_Reader.IsClosed;
        public override int RecordsAffected => m_Reader.RecordsAffected;
        public override bool GetBoolean(int ordinal) => m_Reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => m_Reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => m_Reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => m_Reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => m_Reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => m_Reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => m_Reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => m_Reader.GetDouble(ordinal);
        public override System.Collections.IEnumerator GetEnumerator() => m_Reader.GetEnumerator();
        public override Type GetFieldType(int ordinal) => m_Reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => m_Reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => m_Reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => m_Reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => m_Reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => m_Reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => m_Reader.GetName(ordinal);
        public override int GetOrdinal(string name) => m_Reader.GetOrdinal(name);
        public override DataTable GetSchemaTable() => m_Reader.GetSchemaTable();
        public override string GetString(int ordinal) => m_Reader.GetString(ordinal);
        public override object GetValue(int ordinal) => m_Reader.GetValue(ordinal);
        public override int GetValues(object[] values) => m_Reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => m_Reader.IsDBNull(ordinal);
        public override bool NextResult() => m_Reader.NextResult();
        public override bool Read() => m_Reader.Read();
    }
}
