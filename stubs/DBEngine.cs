// Stands in for the shop platform (the host program): its database engine, here on SQLite
// (Mono.Data.Sqlite) in place of the shop's SQL Server database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace Quaretix.InShop.DBEngine
{
    /// <summary>
    /// Runs the module's SQL on a SQLite database file. The SQL stays in SQL Server's dialect;
    /// only "Select TOP n ..." is turned into SQLite's "Select ... LIMIT n".
    /// </summary>
    public class DBEngineModule
    {
        private static readonly Regex _topRegex = new Regex(@"^\s*select\s+top\s+(\d+)\s+(.*?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex _parameterRegex = new Regex(@"@\w+");

        private readonly string _connectionString;

        /// <summary>
        /// Opens the database file; a new file is created and gets the tables of shop.sql,
        /// the script beside this assembly.
        /// </summary>
        public DBEngineModule(string databaseFile)
        {
            _connectionString = "Data Source=" + databaseFile + ";Version=3";
            if (!File.Exists(databaseFile))
            {
                SqliteConnection.CreateFile(databaseFile);
                string script = File.ReadAllText(Path.Combine(
                    Path.GetDirectoryName(typeof(DBEngineModule).Assembly.Location), "shop.sql"));
                using (var connection = new SqliteConnection(_connectionString))
                using (var command = new SqliteCommand(script, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }

        public object ExecuteScalar(CommandType commandType, string cmdText)
        {
            using (var connection = new SqliteConnection(_connectionString))
            using (var command = createCommand(connection, commandType, cmdText, null))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs the query on a connection of its own, which the reader closes when disposed.
        /// Parameter names include the "@"; a null value binds as DBNull.
        /// </summary>
        public async Task<DbDataReader> ExecuteReaderAsync(CommandType commandType, string cmdText, IDictionary<string, object> parameters = null)
        {
            var connection = new SqliteConnection(_connectionString);
            var command = createCommand(connection, commandType, cmdText, parameters);
            await connection.OpenAsync();
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Runs a statement that returns no rows (used by the stand-in's own key/value store)
        /// and returns the number of rows changed.
        /// </summary>
        public async Task<int> ExecuteNonQueryAsync(CommandType commandType, string cmdText, IDictionary<string, object> parameters = null)
        {
            using (var connection = new SqliteConnection(_connectionString))
            using (var command = createCommand(connection, commandType, cmdText, parameters))
            {
                await connection.OpenAsync();
                return await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Builds the command: rewrites TOP into LIMIT and binds every parameter the SQL names,
        /// as DBNull when it is not given (Mono.Data.Sqlite refuses a missing one); given parameters
        /// the SQL does not name are left out. Mono.Data.Sqlite binds a DateTime as the text
        /// "yyyy-MM-dd HH:mm:ss.FFFFFFF" (no "T", no zone) and a bool as 1/0, so both compare
        /// with the stored values as they are.
        /// </summary>
        private static SqliteCommand createCommand(SqliteConnection connection, CommandType commandType, string cmdText, IDictionary<string, object> parameters)
        {
            string sql = _topRegex.Replace(cmdText, "Select $2 LIMIT $1");
            var command = new SqliteCommand(sql, connection);
            command.CommandType = commandType;
            foreach (Match match in _parameterRegex.Matches(sql))
            {
                if (command.Parameters.Contains(match.Value)) continue;
                object value = null;
                if (parameters != null) parameters.TryGetValue(match.Value, out value);
                command.Parameters.AddWithValue(match.Value, value ?? DBNull.Value);
            }
            return command;
        }
    }
}
