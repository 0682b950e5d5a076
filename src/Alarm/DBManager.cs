using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using MySqlConnector;
using Helper;


namespace Alarm
{
    /// <summary>
    /// Verwaltet die Verbindung zur Datenbank
    /// </summary>
    public class DBManager
    {
        #region private Member

        /// <summary>
        /// Connection string without the command-timeout part, as stored by Init; CreateConnection
        /// builds every short-lived connection from it, including the one the keepalive creates as
        /// a replacement.
        /// </summary>
        private string m_sSDSN;
        /// <summary>
        /// Long-lived connection opened in Init and used by the scalar getters, SetODBCValue and
        /// the keepalive; every use is meant to happen under m_Mutex because the timer callback
        /// runs on another thread.
        /// </summary>
        private IDbConnection m_Connection;
        /// <summary>
        /// Chooses the *ODBC variants in ExecuteHasRows, UpdateRecord and
        /// InsertIntoSonderzielTable, and feeds the placeholder choice in Param; the logging
        /// constructor always sets it to true.
        /// </summary>
        private bool m_IsEvrito;

        //Max. Zeit eine Verbindung inaktiv
        private const int MAX_TIMEOUT = 60;

        //Timestamp letzte Benutzung der Verbindung
        private DateTime m_TimeLastFkt;

        //Timer für das regelmäßige KeepAlive der Verbindung
        private System.Timers.Timer m_icloseTimer;

        /// <summary>
        /// Set to true by Init and not set to false anywhere in this class, so CreateODBCCommmand
        /// builds MySqlCommand objects and CreateConnection builds MySqlConnection objects.
        /// </summary>
        private bool m_UseMySql;

        private const bool m_MyPhoneAlarmsIsMySQl = true;

        /// <summary>
        /// Stays null when the two-argument constructor is used, in which case
        /// ODBCExceptionDebugOut writes nothing and errors are only visible through return values
        /// or rethrown exceptions.
        /// </summary>
        private FileDebug m_LogFile;

        private const string m_sUSER_VM = "root";
        private const string m_sPWD_VM = "";

        /// <summary>
        /// Lock object that serialises access to m_Connection and command creation between callers
        /// and the keepalive timer thread.
        /// </summary>
        private object m_Mutex = new object();

        #endregion

        /// <summary>
        /// Builds the connection string and opens the shared connection; any exception from Open
        /// propagates out of this constructor.
        /// </summary>
        public DBManager(string connectionString, bool isEvrito)
        {
            Init(connectionString, isEvrito);
        }

        /// <summary>
        /// Apart from a substring test for "SC_IO500", the passed DSN is replaced by a string built
        /// from Global.Cfg. The shared connection is created and the keepalive timer is started
        /// before Open runs as the last step.
        /// </summary>
        private string Init(string DSN, bool isEvrito)
        {
            // A DSN containing "SC_IO500" selects the VMDB* settings from Global.Cfg; any other
            // DSN, including one without a server part, selects the DB* settings.
            if (DSN.Contains("SC_IO500"))
            {
                // Both branches produce the same layout: port 3306, a 60-second default command
                // timeout and a 60-second connect timeout; only server, database, user and
                // password come from the configuration.
                DSN = String.Format("Server={0};" +
                   "Port=3306;" +
                   "Database={1};" +
                   "Uid={2};" +
                   "Pwd={3};" +
                   "default command timeout=60;" +
                   "Connect Timeout=60;", Global.Cfg.VMDBServer, Global.Cfg.VMDBName, Global.Cfg.VMDBUser, Global.Cfg.VMDBPass);
            }
            else
            {
                DSN = String.Format("Server={0};" +
                   "Port=3306;" +
                   "Database={1};" +
                   "Uid={2};" +
                   "Pwd={3};" +
                   "default command timeout=60;" +
                   "Connect Timeout=60;", Global.Cfg.DBServer, Global.Cfg.DBName, Global.Cfg.DBUser, Global.Cfg.DBPass);
            }

            // The shared connection keeps the full string including "default command timeout=60",
            // unlike the copy stored in m_sSDSN below.
            m_Connection = new MySqlConnection(DSN);

            m_UseMySql = true;
            // Removing the command-timeout entry means connections later made by CreateConnection
            // use the driver's default command timeout. This also covers the replacement the
            // keepalive opens after a failed ping.
            m_sSDSN = DSN.Replace("default command timeout=60;", "");
            if (string.Equals(m_sSDSN, "case_sensitive", StringComparison.OrdinalIgnoreCase))
            {
                m_Connection = new OdbcConnection(m_sSDSN);
            }
            // Stored after the connection is created so that the logging constructor's value of
            // true also flows through this shared initialisation.
            m_IsEvrito = isEvrito;

            //Timer, der die Verbindung regelmäßig am Leben hält
            m_icloseTimer = new System.Timers.Timer(MAX_TIMEOUT * 1000);
            // System.Timers.Timer restarts automatically by default, so MakeMySQLKA runs every
            // 60000 ms on a thread-pool thread until Close disposes the timer.
            m_icloseTimer.Elapsed += MakeMySQLKA;
            m_icloseTimer.Start();

            // Opened last, after the timer is already running; Close is the only place in this
            // class that stops the timer again.
            m_Connection.Open();

            return DSN;
        }

        /// <summary>
        /// Variant that also sets up a log file; isEvrito is fixed to true, so existence checks,
        /// updates and sonderziele inserts take the *ODBC paths.
        /// </summary>
        public DBManager(string connectionString, int timeout, bool initLog)
        {
            m_IsEvrito = true;
            m_sSDSN = connectionString;

            DateTime timestamp = System.DateTime.Now;
            // The log id is the current DateTime tick count formatted as upper-case hexadecimal,
            // so two instances created at different ticks get different ids.
            string logId = timestamp.Ticks.ToString("X");

            // Created before Init runs, so any later failure caught by ODBCExceptionDebugOut in
            // this instance is written through this FileDebug object.
            m_LogFile = new FileDebug(".", "Debug.log", logId, initLog);

            // Passes true for isEvrito, matching the field set above, so Init stores the same flag
            // again.
            Init(connectionString, true);
        }

        #region public (bisher) implizit

        /// <summary>
        /// Stops the keepalive before closing the connection so that the timer cannot ping or
        /// reopen a connection that is being shut down. Any exception is logged and swallowed
        /// rather than thrown to the caller.
        /// </summary>
        public void Close()
        {
            try
            {
                if (m_icloseTimer != null)
                {
                    m_icloseTimer.Close();
                }

                // Only a connection that is not already closed gets Close, so calling this method
                // twice does not try to close it a second time.
                if (m_Connection.State != ConnectionState.Closed)
                    m_Connection.Close();
            }
            catch (Exception e)
            {
                ODBCExceptionDebugOut(e, "DB: Close() - Fehler beim schließen der DB Verbindung");
            }
        }

        private string m_SDSN()
        {
            return m_sSDSN;
        }

        /// <summary>
        /// Keepalive run by the timer: it runs a trivial query on the shared connection under
        /// m_Mutex. If that throws, it logs the error and replaces the shared connection with a new
        /// one built from m_sSDSN and opens it.
        /// </summary>
        private void MakeMySQLKA(object source, ElapsedEventArgs e)
        {
            try
            {
                lock (m_Mutex)
                {
                    // SELECT VERSION() is only used to send traffic over the connection; the
                    // scalar result is discarded.
                    using (IDbCommand command = CreateODBCCommmand("SELECT VERSION()", m_Connection))
                    {
                        command.ExecuteScalar();
                    }
                }
            }
            catch (Exception exception)
            {
                // Logging happens outside the lock, and the lock is taken again for the swap so
                // that no caller can pick up m_Connection while it is disposed but not yet
                // replaced.
                ODBCExceptionDebugOut(exception, "DB: KeepAlive() - Fehler beim MySQL KeepAlive");
                lock (m_Mutex)
                {
                    // The old connection is disposed before the field is reassigned, so a caller
                    // that later takes the lock sees only the new, opened connection.
                    m_Connection.Dispose();
                    m_Connection = CreateConnection();
                    m_Connection.Open();
                }
            }
        }

        /// <summary>
        /// Records the time of the last call that went through the four-argument GetODBCValue; no
        /// other method in this class updates it.
        /// </summary>
        private void UpdateHeartBeat()
        {
            m_TimeLastFkt = System.DateTime.Now;
        }

        /// <summary>
        /// Dispatches on the isEvrito argument rather than on the field: true builds JSON from the
        /// given table and columns, false ignores all other arguments and reads a fixed query.
        /// </summary>
        public string GetTableAsJSON(string select, string table, string fktGetRowDialog, string fktRemoveRow, bool isEvrito, ref DBManager db)
        {
            if (isEvrito)
            {
                return GetODBCTableAsJSON(table, select, fktGetRowDialog, fktRemoveRow, ref db);
            }
            // The non-Evrito path always returns id, name and value from the paragraph table,
            // formatted by GetSqlTableAsJSON.
            return GetSqlTableAsJSON("SELECT id,name,value from paragraph");
        }

        /// <summary>
        /// Produces {"data":[[...],[...]]} where each inner array holds every column of a row as a
        /// string, followed by four extra entries built from the first column. Returns an empty
        /// string instead of JSON when anything fails.
        /// </summary>
        public string GetODBCTableAsJSON(string table, string select, string fktGetRowDialog, string fktRemoveRow, ref DBManager db)
        {
            try
            {
                StringBuilder table2 = new StringBuilder(100);
                table2.Append("{\"data\":[");

                // Uses its own connection instead of m_Connection, so this read does not need
                // m_Mutex and does not compete with the keepalive.
                using (IDbConnection connection = CreateConnection())
                {
                    // select and table are concatenated into the statement text as given; no
                    // placeholders are bound for this query.
                    string sql = "SELECT " + select + " from " + table;
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        if (connection.State == ConnectionState.Open)
                        {
                            IDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                int fieldCount = reader.FieldCount;
                                // Each row is built as a separate string and appended whole, so a
                                // row is either fully added or not added.
                                string row = "[";
                                for (int i = 0; i < fieldCount; i++)
                                {
                                    // Every value is turned into a string and passed through
                                    // EncodeJsString, so numbers are also emitted as quoted JSON
                                    // strings.
                                    row = row + "\"" + EncodeJsString(reader.GetValue(i).ToString());

                                    // Every column except the last closes its quote and adds a
                                    // comma; the last column falls through to the block below,
                                    // which appends the extra entries.
                                    if (i != fieldCount - 1)
                                    {
                                        row += "\",";
                                        continue;
                                    }

                                    // The id used in the extra entries is always the first column
                                    // of the row, escaped the same way as the data cells.
                                    string id = EncodeJsString(reader.GetValue(0).ToString());
                                    // Worked example: a row (7, "A") with fktGetRowDialog "edit"
                                    // and fktRemoveRow "del" becomes
                                    // ["7","A","edit(7)","7","7","del"]. The two function names
                                    // are inserted without escaping.
                                    row = row + "\",\"" + fktGetRowDialog + "(" + id + ")\",\"" + id + "\",\"" + id + "\",\"" + fktRemoveRow + "\"";
                                }
                                row += "],";
                                table2.Append(row);
                            }
                        }
                        // Removes the comma after the last row. With no rows the last character is
                        // the opening bracket, so nothing is removed and the result is
                        // {"data":[]}.
                        if (table2[table2.Length - 1] == ',')
                        {
                            table2.Remove(table2.Length - 1, 1);
                        }
                    }
                }
                // Closing brackets are added outside the using blocks, after the connection has
                // already been disposed.
                table2.Append("]}");
                return table2.ToString();
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: GetTableAsJSON() - Fehler beim Anzeigen einer Tabelle als JSON");
                // Callers get an empty string, not valid JSON, on any error; the exception itself
                // only reaches the log file if one was created.
                return "";
            }
        }

        /// <summary>
        /// Central error sink for this class; it is silent when m_LogFile is null, so the
        /// constructor that was used decides whether failures are recorded.
        /// </summary>
        private void ODBCExceptionDebugOut(Exception e, string s)
        {
            if (m_LogFile != null)
            {
                m_LogFile.WriteException(s, e);
            }
        }

        /// <summary>
        /// Creates a command bound to the given connection, choosing the provider type from
        /// m_UseMySql. Because m_UseMySql is true after Init, the MySqlCommand branch is the one
        /// taken.
        /// </summary>
        private IDbCommand CreateODBCCommmand(string sql, IDbConnection db)
        {
            // Monitor locks are reentrant, so callers that already hold m_Mutex can call this
            // without deadlocking.
            lock (m_Mutex)
            {
                if (m_UseMySql)
                {
                    // The cast requires db to be a MySqlConnection; both m_Connection and
                    // CreateConnection produce that type while m_UseMySql is true.
                    return new MySqlCommand(sql, (MySqlConnection)db);
                }
                return new OdbcCommand(sql, (OdbcConnection)db);
            }
        }

        /// <summary>
        /// Reads a single scalar from fieldname/table/where on the shared connection, reopening it
        /// first if it is not open. The result type depends on fieldtype, and an unlisted fieldtype
        /// yields null.
        /// </summary>
        public object GetODBCValue(string fieldname, string table, string fieldtype, string @where)
        {
            if (m_Connection.State != ConnectionState.Open)
            {
                m_Connection.Open();
            }
            // This is the only method that refreshes the heartbeat timestamp; the other getters do
            // not touch it.
            UpdateHeartBeat();

            // With an empty or null where, no WHERE clause is added, and ExecuteScalar returns the
            // first column of the first row of the whole table.
            string sql = "SELECT " + fieldname + " from " + table;
            if (!string.IsNullOrEmpty(@where))
            {
                sql += " WHERE " + @where;
            }

            lock (m_Mutex)
            {
                using (IDbCommand command = CreateODBCCommmand(sql, m_Connection))
                {
                    object gettedValue = command.ExecuteScalar();
                    // int, bool, string and text all come back as strings. For example an int
                    // column holding 5 returns "5", and a null scalar returns an empty string
                    // through Convert.ToString.
                    if (fieldtype == "int" || fieldtype == "bool" || fieldtype == "string" || fieldtype == "text")
                    {
                        return Convert.ToString(gettedValue);
                    }
                    // long and uint are returned as boxed Int64; Convert.ToInt64 turns a null
                    // scalar into 0.
                    if (fieldtype == "long" || fieldtype == "uint")
                    {
                        return Convert.ToInt64(gettedValue);
                    }
                }
            }
            // Reached only for a fieldtype outside the two lists above; the query has still been
            // executed by then.
            return null;
        }

        /// <summary>
        /// Runs any single-value query on the shared connection through GetODBCValue with an empty
        /// type, which means the result comes back as a string, or null if the provider returns no
        /// scalar.
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            return GetODBCValue(sql, "");
        }

        public object GetODBCValue(string sql)
        {
            return GetODBCValue(sql, "");
        }

        /// <summary>
        /// Shared-connection scalar reader with type handling. "bool" switches to a multi-row read
        /// that joins two columns, and every other type reads one scalar. Errors are logged
        /// together with the SQL text and rethrown.
        /// </summary>
        public object GetODBCValue(string sql, string fieldtype)
        {
            try
            {
                lock (m_Mutex)
                {
                    using (IDbCommand command = CreateODBCCommmand(sql, m_Connection))
                    {
                        // In "bool" mode the query must return at least two columns. For rows
                        // (1,"x") and (2,"y") the result is "1;x;2;y", and with no usable rows it
                        // is an empty string.
                        if (fieldtype == "bool")
                        {
                            StringBuilder builder = new StringBuilder(20);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Rows where either of the first two columns is NULL are
                                    // skipped entirely, so they add no separator either.
                                    if (reader.GetValue(0) == DBNull.Value)
                                    {
                                        continue;
                                    }
                                    if (reader.GetValue(1) == DBNull.Value)
                                    {
                                        continue;
                                    }

                                    string str2;
                                    // Binary columns are decoded with Encoding.Default instead of
                                    // being turned into a type name by Convert.ToString.
                                    if (reader.GetFieldType(0) == typeof(byte[]))
                                    {
                                        byte[] bytes = reader.GetValue(0) as byte[];
                                        str2 = Encoding.Default.GetString(bytes, 0, bytes.Length);
                                    }
                                    else
                                    {
                                        str2 = Convert.ToString(reader.GetValue(0));
                                    }

                                    string str;
                                    if (reader.GetFieldType(1) == typeof(byte[]))
                                    {
                                        byte[] bytes = reader.GetValue(1) as byte[];
                                        str = Encoding.Default.GetString(bytes, 0, bytes.Length);
                                    }
                                    else
                                    {
                                        str = Convert.ToString(reader.GetValue(1));
                                    }

                                    // A leading ";" is added only after the first pair, so the
                                    // output never starts with a separator.
                                    if (builder.Length > 0)
                                    {
                                        builder.Append(";" + str2 + ";" + str);
                                    }
                                    else
                                    {
                                        builder.Append(str2 + ";" + str);
                                    }
                                }
                            }
                            // A query with fewer than two columns makes GetValue(1) throw; that
                            // exception is caught below, logged and rethrown.
                            return builder.ToString();
                        }

                        // A null scalar, meaning the provider returned no value, returns null,
                        // while a database NULL comes back as DBNull and falls through to the
                        // string conversion below as an empty string.
                        object value = command.ExecuteScalar();
                        if (value == null)
                        {
                            return null;
                        }
                        // A binary scalar is decoded to a string first, so the type branches below
                        // see text instead of a byte array.
                        if (value.GetType() == typeof(byte[]))
                        {
                            byte[] bytes = value as byte[];
                            value = Encoding.Default.GetString(bytes, 0, bytes.Length);
                        }
                        // string, int and text are all returned as strings; long and uint are
                        // converted to Int64.
                        if (fieldtype == "string" || fieldtype == "int" || fieldtype == "text")
                        {
                            return Convert.ToString(value);
                        }
                        if (fieldtype == "long" || fieldtype == "uint")
                        {
                            return Convert.ToInt64(value);
                        }
                        // Any other fieldtype, including the empty string used by ExecuteScalar,
                        // also returns a string.
                        return Convert.ToString(value);
                    }
                }
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: GetODBCValue() - SQL: " + sql);
                // The exception is rethrown after logging, so unlike the list and JSON readers
                // this method never hides a failure from the caller.
                throw;
            }
        }

        /// <summary>
        /// Generic scalar reader on the shared connection. It returns default(T) for NULL or
        /// missing results and otherwise converts with Convert.ChangeType, logging and rethrowing
        /// on failure.
        /// </summary>
        public T GetODBCValue<T>(string sql)
        {
            T result = default(T);
            try
            {
                Type type = typeof(T);
                lock (m_Mutex)
                {
                    using (IDbCommand command = CreateODBCCommmand(sql, m_Connection))
                    {
                        object value = command.ExecuteScalar();
                        // Both a null result (no rows) and DBNull return default(T), so for T=int
                        // an empty result and a NULL value both give 0.
                        if (value == null || value == DBNull.Value)
                        {
                            return default(T);
                        }
                        // Binary values are decoded to text before conversion; for example bytes
                        // that decode to "42" with T=int go through ChangeType and become 42.
                        if (value.GetType() == typeof(byte[]))
                        {
                            byte[] bytes = value as byte[];
                            value = Encoding.Default.GetString(bytes, 0, bytes.Length);
                        }
                        // Convert.ChangeType needs the value to be convertible to T; for example a
                        // long 5 with T=int becomes 5, while a non-numeric string with T=int
                        // throws and is logged with the type and SQL.
                        result = (T)Convert.ChangeType(value, type);
                    }
                }
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: GetODBCValue<T>() - Spaltenwert des oben genannten Datensatzes konnte nicht aufgelöst werden\nTyp: " + typeof(T).ToString() + "\nSQL: " + sql);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Builds and runs a single UPDATE on the shared connection with the value written directly
        /// into the SQL text, formatted according to fieldtype or, failing that, the value's
        /// runtime type. Returns the affected-row count as a boxed Int64, and logs and rethrows on
        /// error.
        /// </summary>
        public object SetODBCValue(string fieldname, string table, string fieldtype, string @where, object value)
        {
            try
            {
                string sql = "UPDATE " + table + " SET " + fieldname + " = ";

                // For "bool", a real bool or one of the strings "True", "1" or "true" writes 1;
                // anything else, including "TRUE" or null, writes 0.
                if (fieldtype == "bool")
                {
                    if (value is bool)
                    {
                        if ((bool)value)
                        {
                            sql += "1";
                        }
                        else
                        {
                            sql += "0";
                        }
                    }
                    else if (value as string == "True" || value as string == "1" || value as string == "true")
                    {
                        sql += "1";
                    }
                    else
                    {
                        // Every value not matched above, including any other string, ends up as 0
                        // in the "bool" case.
                        sql += "0";
                    }
                }
                else if (fieldtype == "long")
                {
                    // "long" values are written as an escaped, quoted string, while "uint" and
                    // "int" below are written as raw text.
                    sql = sql + "'" + EscapeMySQL(Convert.ToString(value)) + "'";
                }
                else if (fieldtype == "uint")
                {
                    // The text from Convert.ToString is written as it is, without quotes or
                    // escaping.
                    sql += Convert.ToString(value);
                }
                else if (fieldtype == "int")
                {
                    sql += Convert.ToString(value);
                }
                else if (value is string)
                {
                    sql = sql + "'" + EscapeMySQL(Convert.ToString(value)) + "'";
                }
                else if (value is int)
                {
                    sql += Convert.ToString(value);
                }
                else if (value is System.DateTime)
                {
                    // DateTime values are formatted with the pattern yyyy-MM-dd HH:mm:ss, using a
                    // 24-hour clock, and quoted.
                    sql = sql + "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                }
                else
                {
                    sql = sql + "'" + EscapeMySQL(Convert.ToString(value)) + "'";
                }

                // Without a where argument the UPDATE has no WHERE clause and applies to every row
                // of the table.
                if (!string.IsNullOrEmpty(@where))
                {
                    sql += " WHERE " + @where;
                }

                lock (m_Mutex)
                {
                    using (IDbCommand command = CreateODBCCommmand(sql, m_Connection))
                    {
                        // ExecuteNonQuery's int row count is widened to Int64 and returned boxed
                        // as object.
                        return Convert.ToInt64(command.ExecuteNonQuery());
                    }
                }
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: SetODBCValue() - Wert konnte in Datensatz nicht gesetzt werden");
                // The message names only the method; the SQL text is not included in the log entry
                // here.
                throw;
            }
        }

        /// <summary>
        /// MySQL Regeln für Escapings (Siehe PHP Funktion)
        /// </summary>
        /// <returns></returns>
        public static string EscapeMySQL(string s)
        {
            // Walks the string once and backslash-escapes backspace, tab, newline, carriage
            // return, double quote, single quote and backslash; for example O'Neil becomes
            // O\'Neil, and every other character is copied unchanged.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Backslash is escaped like the other characters, so an input backslash becomes
                // two and cannot combine with the next character into an escape.
                switch (ch)
                {
                    case '\b':
                        builder.Append("\\b");
                        break;

                    case '\t':
                        builder.Append("\\t");
                        break;

                    case '\n':
                        builder.Append("\\n");
                        break;

                    case '\r':
                        builder.Append("\\r");
                        break;

                    case '"':
                        builder.Append("\\\"");
                        break;

                    case '\'':
                        builder.Append("\\'");
                        break;

                    case '\\':
                        builder.Append("\\\\");
                        break;

                    // Non-ASCII characters and other control characters such as NUL pass through
                    // unchanged.
                    default:
                        builder.Append(ch);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads select/table with an optional where on its own connection and flattens the result
        /// row by row into one list. For example 2 rows of 3 columns give 6 entries in the order
        /// r1c1, r1c2, r1c3, r2c1 and so on. Returns null on error.
        /// </summary>
        public List<string> GetODBCTableAsList(string @where, string select, string table)
        {
            try
            {
                List<string> entries = new List<string>();
                // A separate connection is used, so this call does not take m_Mutex.
                using (IDbConnection connection = CreateConnection())
                {
                    string sql = "SELECT " + select + " FROM " + table;
                    if (!string.IsNullOrEmpty(@where))
                    {
                        sql = sql + " WHERE " + @where;
                    }
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        if (connection.State == ConnectionState.Open)
                        {
                            IDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                // The column count is read for each row, and every value including
                                // NULL is converted with Convert.ToString, so a NULL cell adds an
                                // empty string to the list.
                                for (int fieldCount = reader.FieldCount, j = 0; j < fieldCount; j++)
                                {
                                    entries.Add(Convert.ToString(reader.GetValue(j)));
                                }
                            }
                            reader.Close();
                        }
                    }
                }
                return entries;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: GetTableAsList() - Tabelle konnte nicht gelesen werden");
                // null, not an empty list, signals failure, so callers must tell "no rows" (empty
                // list) apart from "error" (null).
                return null;
            }
        }

        /// <summary>
        /// Same flattening as the three-argument overload, but it runs any SQL on the shared
        /// connection under m_Mutex. It returns null after logging any error.
        /// </summary>
        public List<string> GetODBCTableAsList(string sql)
        {
            try
            {
                List<string> entries = new List<string>();
                // The lock is held for the whole read, so the keepalive timer waits until the
                // reader is finished.
                lock (m_Mutex)
                {
                    using (IDbCommand command = CreateODBCCommmand(sql, m_Connection))
                    {
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                for (int fieldCount = reader.FieldCount, j = 0; j < fieldCount; j++)
                                {
                                    entries.Add(Convert.ToString(reader.GetValue(j)));
                                }
                            }
                        }
                    }
                }
                return entries;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: GetTableAsList() - Tabelle konnte nicht gelesen und in einer Liste gespeichert werden");
            }
            // Reached only from the catch block, because the successful path returns inside the
            // try.
            return null;
        }

#endregion

#region specialtables

        /// <summary>
        /// Insert a record (key,value) into the table.
        /// </summary>
        public bool InsertIntoSonderzielTable(string fields, string values)
        {
            // With an empty args array the values text must contain literal SQL values, since no
            // placeholders would be bound.
            return InsertIntoSonderzielTable(fields, values, new object[0]);
        }

        /// <summary>
        /// Inserts into sonderziele, choosing the insert with a column list when m_IsEvrito is set
        /// and the plain positional INSERT otherwise.
        /// </summary>
        private bool InsertIntoSonderzielTable(string fields, string values, params object[] args)
        {
            if (m_IsEvrito)
            {
                return InsertRecordODBC("sonderziele", values, fields, args);
            }
            // Without a column list, the placeholders in values must match the table's column
            // order.
            return InsertRecord("sonderziele", values, args);
        }

        /// <summary>
        /// Bestehenden Eintrag in Tabelle sonderziele updaten oder falls index==null neuen Eintrag anlegen
        /// </summary>
        public bool UpdateSonderzielTable(string index, string[] v, bool isNew)
        {
            // Param(n) is "@pn" here because m_UseMySql is true after Init, so this line reads
            // Telefon=@p0, RufZiel=@p1, Codewort=@p2, Deaktiv=@p3.
            string sSet = "Telefon=" + Param(0) + ", RufZiel=" + Param(1) + ", Codewort=" + Param(2) + ", Deaktiv=" + Param(3);
            string sValues = Param(0) + "," + Param(1) + "," + Param(2) + "," + Param(3);
            // The key placeholder comes right after the four data placeholders, matching the
            // position of index in the UpdateRecord argument list below.
            string @where = "Telefon=" + Param(4);

            // The existence check binds index as @p0, so it looks for a row whose Telefon equals
            // the old key, not the new v[0]. A null or empty index skips the check and always
            // leads to an insert.
            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("SELECT Telefon from sonderziele where Telefon=" + Param(0), index))
            {
                // isNew with an existing key returns false without writing, so "create" cannot
                // overwrite an existing row.
                if (isNew)
                {
                    return false;
                }
                // Arguments bind by position: v[0] to v[3] become @p0 to @p3 and index becomes @p4
                // in the WHERE clause. For example index "100" and v[0] "200" move the row with
                // Telefon 100 to 200.
                return UpdateRecord("sonderziele", sSet, @where, v[0], v[1], v[2], v[3], index);
            }
            // Reached when index is empty or no row has that Telefon. v must have at least four
            // elements, and an existing key still leads to an insert attempt, whose failure
            // InsertRecordODBC reports as false.
            return InsertIntoSonderzielTable("Telefon,RufZiel,Codewort,Deaktiv", sValues, v[0], v[1], v[2], v[3]);
        }

        /// <summary>
        /// Update Entry in Table AtasAlarmType
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool UpdateAtasAlarmTypeTable(string index, string[] v, bool isNew)
        {
            // Same update-or-insert pattern with one data column: AlarmId=@p0 for the new value
            // and @p1 for the old key in the WHERE clause.
            string sSet = "AlarmId=" + Param(0);
            string sValues = Param(0);
            string @where = "AlarmId = " + Param(1);

            // index is bound to @p0 for the existence check, so the lookup uses the old key even
            // though the placeholder index matches v[0]'s position in the update.
            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select AlarmId from alarmtypen WHERE AlarmId = " + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("alarmtypen", sSet, @where, v[0], index);
            }
            return InsertRecordODBC("alarmtypen", sValues, "AlarmId", v[0]);
        }

        /// <summary>
        /// Update Entry in Table AlarmType
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool UpdateAlarmtypeTable(string index, string[] v, bool isNew)
        {
            // Three data placeholders @p0 to @p2 followed by the old AlarmType as @p3, matching
            // the argument order v[0], v[1], v[2], index below.
            string sSet = "AlarmType=" + Param(0) + ", Name=" + Param(1) + ", Sorting=" + Param(2);
            string sValues = Param(0) + "," + Param(1) + "," + Param(2);
            string @where = "AlarmType=" + Param(3);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select AlarmType from alarmtypen WHERE AlarmType=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("alarmtypen", sSet, @where, v[0], v[1], v[2], index);
            }
            return InsertRecordODBC("alarmtypen", sValues, "AlarmType,Name,Sorting", v[0], v[1], v[2]);
        }

        /// <summary>
        /// Update Entry in Table recipient_offset_1
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool UpdateRecipient_Offset_1Table(string index, string[] v, bool isNew)
        {
            // Two data placeholders and the old SYS_ID as @p2; the insert below writes only SYS_ID
            // and Offset.
            string sSet = "SYS_ID=" + Param(0) + ", Offset=" + Param(1);
            string sValues = Param(0) + "," + Param(1);
            string @where = "SYS_ID=" + Param(2);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select SYS_ID from recipient_offset_1 WHERE SYS_ID=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("recipient_offset_1", sSet, @where, v[0], v[1], index);
            }
            return InsertRecordODBC("recipient_offset_1", sValues, "SYS_ID,Offset", v[0], v[1]);
        }

        /// <summary>
        /// Update Entry in Table recipient_offset_2
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool UpdateRecipient_Offset_2Table(string index, string[] v, bool isNew)
        {
            string sSet = "SYS_ID=" + Param(0) + ", Offset=" + Param(1);
            string sValues = Param(0) + "," + Param(1);
            string @where = "SYS_ID=" + Param(2);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select SYS_ID from recipient_offset_2 WHERE SYS_ID=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("recipient_offset_2", sSet, @where, v[0], v[1], index);
            }
            return InsertRecordODBC("recipient_offset_2", sValues, "SYS_ID,Offset", v[0], v[1]);
        }

        /// <summary>
        /// Update Entry in Table do_zone
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updatedo_zoneTable(string index, string[] v, bool isNew)
        {
            // Only name is updated; the key id is bound as @p1 from index, so an update never
            // changes the id itself.
            string sSet = "name=" + Param(0);
            string sValues = Param(0);
            // The insert below writes only name, so the new row's id is whatever the table
            // assigns.
            string @where = "id=" + Param(1);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select id from do_zone WHERE id=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("do_zone", sSet, @where, v[0], index);
            }
            return InsertRecordODBC("do_zone", sValues, "name", v[0]);
        }

        /// <summary>
        /// Update Entry in Table atas_alarm_group
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updateatas_alarm_groupTable(string index, string[] v, bool isNew)
        {
            string sSet = "ZoneId=" + Param(0);
            string sValues = Param(0);
            string @where = "ZoneId=" + Param(1);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select ZoneId from atas_alarm_group WHERE ZoneId=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("atas_alarm_group", sSet, @where, v[0], index);
            }
            return InsertRecordODBC("atas_alarm_group", sValues, "ZoneId", v[0]);
        }

        /// <summary>
        /// Update Entry in Table do_dect_cell
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updatedo_dect_cellTable(string index, string[] v, bool isNew)
        {
            string sSet = "base_dect=" + Param(0) + ", base_name=" + Param(1) + ", base_mac=" + Param(2);
            string sValues = Param(0) + "," + Param(1) + "," + Param(2);
            string @where = "id=" + Param(3);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select id from do_dect_cell WHERE id=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("do_dect_cell", sSet, @where, v[0], v[1], v[2], index);
            }
            return InsertRecordODBC("do_dect_cell", sValues, "base_dect,base_name,base_mac", v[0], v[1], v[2]);
        }

        /// <summary>
        /// Update Entry in Table do_room
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updatedo_roomTable(string index, string[] v, bool isNew)
        {
            // Four data columns @p0 to @p3 and the old id as @p4; the insert below does not write
            // id.
            string sSet = "zone_id=" + Param(0) + ", name=" + Param(1) + ", one_way_audio=" + Param(2) + ", description=" + Param(3);
            string sValues = Param(0) + "," + Param(1) + "," + Param(2) + "," + Param(3);
            string @where = "id=" + Param(4);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select id from do_room WHERE id=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("do_room", sSet, @where, v[0], v[1], v[2], v[3], index);
            }
            return InsertRecordODBC("do_room", sValues, "zone_id,name,one_way_audio,description", v[0], v[1], v[2], v[3]);
        }

        /// <summary>
        /// Update Entry in Table tel_notruf_whitelist
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updatetel_notruf_whitelistTable(string index, string[] v, bool isNew)
        {
            // The name column is both the data value @p0 and the key @p2, so an update can rename
            // the entry found by index.
            string sSet = "name=" + Param(0) + ", disabled=" + Param(1);
            string sValues = Param(0) + "," + Param(1);
            string @where = "name=" + Param(2);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select name from tel_notruf_whitelist WHERE name=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("tel_notruf_whitelist", sSet, @where, v[0], v[1], index);
            }
            return InsertRecordODBC("tel_notruf_whitelist", sValues, "name,disabled", v[0], v[1]);
        }

        /// <summary>
        /// Update Entry in Table do_source_dect
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updatedo_source_dectTable(string index, string[] v, bool isNew)
        {
            // name and hardware are updated in the row whose SYS_ID equals index, bound as @p2.
            string sSet = "name=" + Param(0) + ", hardware=" + Param(1);
            string sValues = Param(0) + "," + Param(1);
            // The existence check looks up SYS_ID = index, but the insert below writes only name
            // and hardware.
            string @where = "SYS_ID=" + Param(2);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select SYS_ID from do_source_dect WHERE SYS_ID=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("do_source_dect", sSet, @where, v[0], v[1], index);
            }
            // Reached when index is empty or not found; SYS_ID is left to the table.
            return InsertRecordODBC("do_source_dect", sValues, "name,hardware", v[0], v[1]);
        }

        /// <summary>
        /// Update Entry in Table tas_alarm_group
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updatetas_alarm_groupTable(string index, string[] v, bool isNew)
        {
            string sSet = "ZoneName=" + Param(0) + ", InAlarm=" + Param(1);
            string sValues = Param(0) + "," + Param(1);
            string @where = "ZoneId=" + Param(2);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select ZoneId from tas_alarm_group WHERE ZoneId=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("tas_alarm_group", sSet, @where, v[0], v[1], index);
            }
            return InsertRecordODBC("tas_alarm_group", sValues, "ZoneName,InAlarm", v[0], v[1]);
        }

        /// <summary>
        /// Update Entry in Table espa_md800
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool Updateespa_md800(string index, string[] v, bool isNew)
        {
            // The row is identified by its debug_enable value: @p2 binds the old value from index
            // and @p0 the new one.
            string sSet = "debug_enable=" + Param(0) + ", debug_level=" + Param(1);
            string sValues = Param(0) + "," + Param(1);
            string @where = "debug_enable=" + Param(2);

            // The lookup matches on debug_enable = index, so more than one row with the same value
            // counts as existing and is updated together.
            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select debug_enable from espa_md800 WHERE debug_enable=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("espa_md800", sSet, @where, v[0], v[1], index);
            }
            return InsertRecordODBC("espa_md800", sValues, "debug_enable,debug_level", v[0], v[1]);
        }

        /// <summary>
        /// Update Entry in Table X_Rooms
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool UpdateX_Rooms(string index, string[] v, bool isNew)
        {
            // Backquoted identifiers are used here, and id is both the data value @p0 and the key
            // @p4, so an update can change the id.
            string sSet = "`id`=" + Param(0) + ", `name`=" + Param(1) + ", `zone`=" + Param(2) + ", `map_url`=" + Param(3);
            string sValues = Param(0) + "," + Param(1) + "," + Param(2) + "," + Param(3);
            string @where = "`id`=" + Param(4);

            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select `id` from `X_Rooms` WHERE `id`=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                return UpdateRecord("X_Rooms", sSet, @where, v[0], v[1], v[2], v[3], index);
            }
            return InsertRecordODBC("X_Rooms", sValues, "`id`,`name`,`zone`,`map_url`", v[0], v[1], v[2], v[3]);
        }

        /// <summary>
        /// Update Entry in Table X_Nurse
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        public bool UpdateX_Nurse(string index, string[] v, bool isNew, bool m_CustomX_NurseFieldKontakte)
        {
            // The optional kontakte column decides whether three or four values are taken from v,
            // so v needs at least that many elements.
            int fieldCount = m_CustomX_NurseFieldKontakte ? 4 : 3;
            object[] fieldValues = new object[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                fieldValues[i] = v[i];
            }

            // kontakte is appended to the SET list only when the flag is set, keeping the
            // placeholders in step with fieldValues.
            string sSet = "`telefon`=" + Param(0) + ", `name`=" + Param(1) + ", `sammelfax`=" + Param(2);
            if (m_CustomX_NurseFieldKontakte)
            {
                sSet = sSet + ", `kontakte`=" + Param(3);
            }

            // The key placeholder follows the data ones: @p3 without kontakte and @p4 with it.
            string @where = "`telefon`=" + Param(fieldCount);
            // VALUES uses the same placeholder count as fieldValues, so the insert binds exactly
            // fieldCount parameters.
            string sValues = Param(0) + "," + Param(1) + "," + Param(2);
            if (m_CustomX_NurseFieldKontakte)
            {
                sValues = sValues + "," + Param(3);
            }

            // As in the other update methods, index is bound to @p0 for the lookup of the old
            // telefon value.
            if (!string.IsNullOrEmpty(index) && ExecuteHasRows("Select `telefon` from `X_Nurse` WHERE `telefon`=" + Param(0), index))
            {
                if (isNew)
                {
                    return false;
                }
                // The update arguments are the field values followed by index. For example, with
                // kontakte there are 5 values, and index ends up at position 4 to match the @p4
                // WHERE placeholder.
                object[] updateValues = new object[fieldCount + 1];
                Array.Copy(fieldValues, updateValues, fieldCount);
                updateValues[fieldCount] = index;
                return UpdateRecord("X_Nurse", sSet, @where, updateValues);
            }

            // The column list must match fieldValues, so the two inserts differ only in whether
            // kontakte is listed.
            if (m_CustomX_NurseFieldKontakte)
            {
                return InsertRecordODBC("X_Nurse", sValues, "`telefon`,`name`,`sammelfax`,`kontakte`", fieldValues);
            }
            return InsertRecordODBC("X_Nurse", sValues, "`telefon`,`name`,`sammelfax`", fieldValues);
        }

        #endregion

        /// <summary>
        /// Deletes the sonderziele row keyed by Telefon if it exists, and returns whether the row
        /// existed, not whether the delete succeeded.
        /// </summary>
        public bool RemoveFromSonderzieleTable(string value)
        {
            // A failed lookup returns false just like a missing row, because ExecuteHasRows logs
            // and hides exceptions.
            bool e = ExecuteHasRows("Select Telefon from sonderziele WHERE Telefon=" + Param(0), value);
            if (e)
            {
                // The DELETE runs through ExecuteHasRows and its result is ignored; ExecuteHasRows
                // turns a failure into false after logging.
                ExecuteHasRows("DELETE FROM sonderziele WHERE Telefon=" + Param(0), value);
            }
            // The same check-then-delete pattern is repeated below for each table, each time keyed
            // on the column its Update method uses.
            return e;
        }

        public bool RemoveFromAtasAlarmTypeTable(string value)
        {
            bool e = ExecuteHasRows("Select AlarmId from alarmtypen WHERE AlarmId = " + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM alarmtypen WHERE AlarmId = " + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromAlarmtypeTable(string value)
        {
            bool e = ExecuteHasRows("Select AlarmType from alarmtypen WHERE AlarmType=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM alarmtypen WHERE AlarmType=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromRecipient_Offset_1Table(string value)
        {
            bool e = ExecuteHasRows("Select SYS_ID from recipient_offset_1 WHERE SYS_ID=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM recipient_offset_1 WHERE SYS_ID=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromRecipient_Offset_2Table(string value)
        {
            bool e = ExecuteHasRows("Select SYS_ID from recipient_offset_2 WHERE SYS_ID=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM recipient_offset_2 WHERE SYS_ID=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromdo_zoneTable(string value)
        {
            bool e = ExecuteHasRows("Select id from do_zone WHERE id=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM do_zone WHERE id=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromdo_dect_cellTable(string value)
        {
            bool e = ExecuteHasRows("Select id from do_dect_cell WHERE id=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM do_dect_cell WHERE id=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromtel_notruf_whitelistTable(string value)
        {
            bool e = ExecuteHasRows("Select name from tel_notruf_whitelist WHERE name=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM tel_notruf_whitelist WHERE name=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromdo_source_DectTable(string value)
        {
            bool e = ExecuteHasRows("Select SYS_ID from do_source_dect WHERE SYS_ID=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM do_source_dect WHERE SYS_ID=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromatas_alarm_groupTable(string value)
        {
            bool e = ExecuteHasRows("Select ZoneId from atas_alarm_group WHERE ZoneId=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM atas_alarm_group WHERE ZoneId=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromespa_MD800(string value)
        {
            bool e = ExecuteHasRows("Select debug_enable from espa_md800 WHERE debug_enable=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM espa_md800 WHERE debug_enable=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromdo_roomTable(string value)
        {
            bool e = ExecuteHasRows("Select id from do_room WHERE id=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM do_room WHERE id=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromX_Rooms(string value)
        {
            bool e = ExecuteHasRows("Select `id` from `X_Rooms` WHERE `id`=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM `X_Rooms` WHERE `id`=" + Param(0), value);
            }
            return e;
        }

        public bool RemoveFromX_Nurse(string value)
        {
            bool e = ExecuteHasRows("Select `telefon` from `X_Nurse` WHERE `telefon`=" + Param(0), value);
            if (e)
            {
                ExecuteHasRows("DELETE FROM `X_Nurse` WHERE `telefon`=" + Param(0), value);
            }
            return e;
        }

        #region DB Schreiben

        /// <summary>
        /// Führt die Abfrage aus und liefert true, wenn sie Datensätze zurückgegeben hat
        /// </summary>
        private bool ExecuteHasRows(string sql)
        {
            // Overload without parameters; the SQL must not contain placeholders because nothing
            // would be bound to them.
            return ExecuteHasRows(sql, new object[0]);
        }

        /// <summary>
        /// Platzhalter für den Parameter mit dem angegebenen Index
        /// </summary>
        private string Param(int index)
        {
            // Placeholder text for position index. It is "?" only when m_IsEvrito is set and MySQL
            // is off, and "@p" plus the index otherwise; for example Param(2) gives "@p2".
            return (m_IsEvrito && !m_UseMySql) ? "?" : "@p" + index;
        }

        private static void AddParameters(IDbCommand command, object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                // Names depend only on the array position, so each SQL text must number its
                // placeholders in the same order as its argument list.
                parameter.ParameterName = "@p" + i;
                // null arguments are turned into DBNull.Value so the parameter still carries a
                // value when it is sent as SQL NULL.
                parameter.Value = args[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Runs the query on a new connection and reports whether it produced at least one row.
        /// Every error returns false after logging, so "no rows" and "failed" look the same to the
        /// caller.
        /// </summary>
        private bool ExecuteHasRows(string sql, params object[] args)
        {
            // The ODBC-named variant runs the same steps as the code below; the flag only decides
            // which log text is written on error.
            if (m_IsEvrito)
            {
                return ExecuteHasRowsODBC(sql, args);
            }

            try
            {
                int rows = 0;
                // The short-lived connection is disposed by the using block, so no lock on m_Mutex
                // is needed.
                using (IDbConnection connection = CreateConnection())
                {
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        AddParameters(command, args);
                        if (connection.State == ConnectionState.Open)
                        {
                            // Rows are counted one by one instead of stopping at the first, so the
                            // whole result is read before returning.
                            IDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                rows += 1;
                            }
                        }
                    }
                }
                // Any row count above zero counts as found; a statement that returns no result
                // set, such as DELETE, gives false.
                return rows > 0;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: ExecuteSql()");
                // The exception is not rethrown here, so callers cannot tell a database error from
                // an empty result.
                return false;
            }
        }

        /// <summary>
        /// Parameterless overload; SQL passed here must contain only literal values.
        /// </summary>
        private bool ExecuteHasRowsODBC(string sql)
        {
            return ExecuteHasRowsODBC(sql, new object[0]);
        }

        private bool ExecuteHasRowsODBC(string sql, params object[] args)
        {
            try
            {
                int rows = 0;
                using (IDbConnection connection = CreateConnection())
                {
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        AddParameters(command, args);
                        if (connection.State == ConnectionState.Open)
                        {
                            IDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                rows += 1;
                            }
                        }
                    }
                }
                return rows > 0;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: ExecuteSqlODBC()");
                return false;
            }
        }

        /// <summary>
        /// Overload without arguments, for SET and WHERE texts that contain no placeholders.
        /// </summary>
        private bool UpdateRecord(string table, string values, string @where)
        {
            return UpdateRecord(table, values, @where, new object[0]);
        }

        /// <summary>
        /// Runs UPDATE table SET values WHERE where with positional parameters on a new connection.
        /// It returns true only if at least one row was affected, and false for zero rows or an
        /// exception.
        /// </summary>
        private bool UpdateRecord(string table, string values, string @where, params object[] args)
        {
            // m_IsEvrito routes to UpdateRecordODBC, which runs the same steps under a different
            // log message.
            if (m_IsEvrito)
            {
                return UpdateRecordODBC(table, values, @where, args);
            }

            try
            {
                int rows = 0;
                // The WHERE keyword is always added, so where must not be empty.
                string sql = "UPDATE " + table + " SET " + values + " WHERE " + @where;
                using (IDbConnection connection = CreateConnection())
                {
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        AddParameters(command, args);
                        if (connection.State == ConnectionState.Open)
                        {
                            rows = command.ExecuteNonQuery();
                        }
                    }
                }
                // Zero affected rows, for example when the key in where is not found, gives false
                // just like an error.
                return rows > 0;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: UpdateRecord()");
            }
            return false;
        }

        private bool UpdateRecordODBC(string table, string values, string @where)
        {
            return UpdateRecordODBC(table, values, @where, new object[0]);
        }

        /// <summary>
        /// Same UPDATE execution as UpdateRecord, on a new connection, returning true when the
        /// affected-row count is positive.
        /// </summary>
        private bool UpdateRecordODBC(string table, string values, string @where, params object[] args)
        {
            try
            {
                int rows = 0;
                string sql = "UPDATE " + table + " SET " + values + " WHERE " + @where;
                using (IDbConnection connection = CreateConnection())
                {
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        AddParameters(command, args);
                        if (connection.State == ConnectionState.Open)
                        {
                            rows = command.ExecuteNonQuery();
                        }
                    }
                }
                // The result only says whether any row changed; the actual count is not passed on.
                return rows > 0;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: UpdateRecordODBC()");
            }
            return false;
        }

        /// <summary>
        /// Parameterless overload; values must be literal SQL.
        /// </summary>
        private bool InsertRecord(string table, string values)
        {
            return InsertRecord(table, values, new object[0]);
        }

        /// <summary>
        /// Runs INSERT INTO table VALUES (values) without a column list on a new connection, so
        /// values must cover the columns in table order. It returns true when a row was inserted
        /// and false on error.
        /// </summary>
        private bool InsertRecord(string table, string values, params object[] args)
        {
            try
            {
                int rows = 0;
                // Example: table "sonderziele" and values "@p0,@p1,@p2,@p3" produce INSERT INTO
                // sonderziele VALUES (@p0,@p1,@p2,@p3).
                string sql = "INSERT INTO " + table + " VALUES (" + values + ")";
                using (IDbConnection connection = CreateConnection())
                {
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        AddParameters(command, args);
                        if (connection.State == ConnectionState.Open)
                        {
                            rows = command.ExecuteNonQuery();
                        }
                    }
                }
                return rows > 0;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: InsertRecord()");
            }
            return false;
        }

        private bool InsertRecordODBC(string table, string values, string fields)
        {
            return InsertRecordODBC(table, values, fields, new object[0]);
        }

        /// <summary>
        /// Inserts with an explicit column list, so only the named columns are written and the
        /// others take their table defaults. A key clash or other error is logged and returned as
        /// false.
        /// </summary>
        private bool InsertRecordODBC(string table, string values, string fields, params object[] args)
        {
            try
            {
                int rows = 0;
                // Example: table "alarmtypen", fields "AlarmType,Name,Sorting" and values
                // "@p0,@p1,@p2" produce INSERT INTO alarmtypen (AlarmType,Name,Sorting) VALUES
                // (@p0,@p1,@p2).
                string sql = "INSERT INTO " + table + " (" + fields + ") VALUES (" + values + ")";
                using (IDbConnection connection = CreateConnection())
                {
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        AddParameters(command, args);
                        if (connection.State == ConnectionState.Open)
                        {
                            rows = command.ExecuteNonQuery();
                        }
                    }
                }
                // true means at least one row was inserted; false means zero rows or an exception
                // that was logged.
                return rows > 0;
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: InsertRecordODBC()");
            }
            return false;
        }
        #endregion

        /// <summary>
        /// JSON builder for the non-Evrito path: same {"data":[...]} layout as GetODBCTableAsJSON,
        /// but with three copies of the first column appended instead of function names, and double
        /// quotes in values turned into single quotes.
        /// </summary>
        private string GetSqlTableAsJSON(string sql)
        {
            try
            {
                StringBuilder table = new StringBuilder(100);
                table.Append("{\"data\":[");

                using (IDbConnection connection = CreateConnection())
                {
                    connection.Open();
                    using (IDbCommand command = CreateODBCCommmand(sql, connection))
                    {
                        command.Connection = connection;
                        if (connection.State == ConnectionState.Open)
                        {
                            IDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                int fieldCount = reader.FieldCount;
                                string row = "[";
                                for (int i = 0; i < fieldCount; i++)
                                {
                                    // Double quotes are replaced with single quotes before
                                    // escaping, so EncodeJsString never has to escape a quote
                                    // here. For example He said "hi" is emitted as He said 'hi'.
                                    row = row + "\"" + EncodeJsString(reader.GetValue(i).ToString().Replace("\"", "'"));

                                    if (i != fieldCount - 1)
                                    {
                                        row += "\",";
                                        continue;
                                    }

                                    // The id uses Convert.ToString, so a NULL first column gives
                                    // an empty string, and it is not passed through the quote
                                    // replacement above.
                                    string id = EncodeJsString(Convert.ToString(reader.GetValue(0)));
                                    // Example: a row (3, "x", "v") becomes
                                    // ["3","x","v","3","3","3"].
                                    row = row + "\",\"" + id + "\",\"" + id + "\",\"" + id + "\"";
                                }
                                row += "],";
                                table.Append(row);
                            }
                        }
                        // Drops the trailing comma after the last row; with no rows the result
                        // stays {"data":[]}.
                        if (table[table.Length - 1] == ',')
                        {
                            table.Remove(table.Length - 1, 1);
                        }
                    }
                }
                table.Append("]}");
                return table.ToString();
            }
            catch (Exception exception)
            {
                ODBCExceptionDebugOut(exception, "DB: GetTableAsJSON() - Fehler beim Anzeigen einer Tabelle als JSON");
                return "";
            }
        }

        /// <summary>
        /// Returns a new, unopened connection from m_sSDSN; callers open it and dispose it through
        /// their using blocks.
        /// </summary>
        private IDbConnection CreateConnection()
        {
            // m_UseMySql is true after Init, so MySqlConnection is the type produced and the cast
            // in CreateODBCCommmand succeeds.
            if (m_UseMySql)
            {
                return new MySqlConnection(m_sSDSN);
            }
            return new OdbcConnection(m_sSDSN);
        }

        /// <summary>
        /// Loads a query's full result into a DataTable through a new connection. Unlike the other
        /// readers it has no catch, so connection and SQL errors reach the caller directly.
        /// </summary>
        public DataTable GetDatatable(string sql)
        {
            DataTable table = new DataTable();
            using (IDbConnection connection = CreateConnection())
            {
                connection.Open();
                using (IDbCommand command = CreateODBCCommmand(sql, connection))
                {
                    command.Connection = connection;
                    if (connection.State == ConnectionState.Open)
                    {
                        IDataReader reader = command.ExecuteReader();
                        // DataTable.Load takes its column names and types from the reader's schema
                        // and reads every row.
                        table.Load(reader);
                    }
                }
            }
            return table;
        }


        public static string EncodeJsString(string s)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\\':
                        builder.Append("\\\\");
                        break;

                    case '"':
                        builder.Append("\\\"");
                        break;

                    case '\b':
                        builder.Append("\\b");
                        break;

                    case '\t':
                        builder.Append("\\t");
                        break;

                    case '\n':
                        builder.Append("\\n");
                        break;

                    case '\f':
                        builder.Append("\\f");
                        break;

                    case '\r':
                        builder.Append("\\r");
                        break;

                    default:
                        int code = c;
                        if (code < 32 || code > 126)
                        {
                            builder.AppendFormat("\\u{0:x4}", code);
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
