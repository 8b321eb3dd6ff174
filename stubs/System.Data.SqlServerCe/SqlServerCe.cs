// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), a Windows-only engine: the
// members StatServer calls, handed on to SQLite through Mono.Data.Sqlite from Mono's packages.
using System.Data.Common;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDisposable
    {
        internal DbConnection connection;

        public SqlCeConnection(string connectionstring)
        {
            connection = (DbConnection)Activator.CreateInstance(Type.GetType("Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true), connectionstring);
        }

        public void Open()
        {
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public class SqlCeCommand
    {
        private DbCommand command;
        public SqlCeParameterCollection Parameters;

        public SqlCeCommand(string sql, SqlCeConnection connection)
        {
            command = connection.connection.CreateCommand();
            // SQLite has limit where SQL CE has top
            Match top = Regex.Match(sql, @"^(\s*select\s+)top\s+(\d+)\s+", RegexOptions.IgnoreCase);
            // A leading "select top n" becomes a trailing limit, which SQL CE never does to its
            // text: "select top 5 * from t" becomes "select * from t limit 5".
            command.CommandText = top.Success ? top.Groups[1].Value + sql.Substring(top.Length) + " limit " + top.Groups[2].Value : sql;
            Parameters = new SqlCeParameterCollection(command);
        }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(command.ExecuteReader());
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }
    }

    public class SqlCeParameterCollection
    {
        private DbCommand command;

        internal SqlCeParameterCollection(DbCommand command)
        {
            this.command = command;
        }

        /// <summary>
        /// The type argument is ignored in this stub, unlike SQL CE, which sets the parameter's
        /// SqlDbType from it.
        /// </summary>
        public DbParameter Add(string name, SqlDbType type)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            command.Parameters.Add(parameter);
            return parameter;
        }
    }

    public class SqlCeDataReader
    {
        private DbDataReader reader;

        internal SqlCeDataReader(DbDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public object this[string name]
        {
            get
            {
                int i = reader.GetOrdinal(name);
                object value = reader.GetValue(i);
                // SQL CE gives count(...) as int; SQLite gives a long with no declared type
                return value is long && reader.GetDataTypeName(i) == "" ? (object)Convert.ToInt32(value) : value;
            }
        }
    }
}
