// Part of the SQL Server stand-in: runs the T-SQL that the service, the schema and the tests send
// on SQLite, one database file per database name, translating what SQLite lacks.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stubs
{
    #region SqlEngine
    public class SqlEngine
    {
        #region Variables
        /// <summary>
        /// Dates are stored as text in this one format, so they compare as dates.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private readonly string m_DataFolder;
        private readonly string[] m_Scripts;
        private readonly object m_Lock = new object();
        #endregion Variables

        #region Constructor
        /// <summary>
        /// A new database first runs Scripts, as SQL Server copies its model database.
        /// </summary>
        public SqlEngine(string DataFolder, IEnumerable<string> Scripts)
        {
            m_DataFolder = DataFolder;
            m_Scripts = Scripts.ToArray();
            Directory.CreateDirectory(m_DataFolder);
        }
        #endregion Constructor

        #region Databases
        public SqliteConnection Open(string Database)
        {
            lock (m_Lock)
            {
                string File = Path.Combine(m_DataFolder, Database + ".db");
                bool bNew = !System.IO.File.Exists(File);

                SqliteConnection Connection = new SqliteConnection("Data Source=" + File);
                Connection.Open();
                // NEWID gives upper-case GUID text here, where SQL Server gives a uniqueidentifier
                // value.
                Connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
                Connection.CreateFunction<string, long, object, string>("DATEADD", (Part, Number, Date) => Format(AddPart(ToDate(Date), Part, Number)), true);
                Connection.CreateFunction<string, object, long>("DATEPART", (Part, Date) => DatePart(ToDate(Date), Part), true);
                Connection.CreateFunction<string, object, object>("CONVERT", (Type, Value) => Convert(Type, Value), true);
                // The style argument is accepted and ignored, unlike SQL Server, where it picks
                // the text or date format of the result.
                Connection.CreateFunction<string, object, long, object>("CONVERT", (Type, Value, Style) => Convert(Type, Value), true);
                using (SqliteCommand Command = new SqliteCommand("CREATE TABLE IF NOT EXISTS [__functions] ([Name] TEXT PRIMARY KEY, [Parameters] TEXT, [Body] TEXT)", Connection))
                {
                    Command.ExecuteNonQuery();
                }

                if (bNew)
                {
                    foreach (string Script in m_Scripts)
                    {
                        foreach (string Batch in Regex.Split(System.IO.File.ReadAllText(Script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(Regex.Replace(Batch, "--.*", "")))
                            {
                                using (SqliteCommand Command = Prepare(Connection, Batch, null))
                                {
                                    Command?.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }

                return Connection;
            }
        }

        /// <summary>
        /// The command for T-SQL Sql with its parameters, or null when Sql was a CREATE FUNCTION,
        /// which is kept to be expanded where it is called.
        /// </summary>
        public static SqliteCommand Prepare(SqliteConnection Connection, string Sql, IDictionary<string, object> Parameters)
        {
            SqliteCommand Command = Connection.CreateCommand();
            Match Function = Regex.Match(Sql, @"CREATE\s+FUNCTION\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?\s*\((.*?)\)\s*RETURNS\s+\w+\s+AS\s+BEGIN\s+RETURN\s*(\(.*\))\s*END", RegexOptions.Singleline | RegexOptions.IgnoreCase);

            if (Function.Success)
            {
                // A function is kept as text and expanded inline into each later statement that
                // calls it, unlike SQL Server, which keeps it as a database object; only a body of
                // the form RETURN (expression) matches, and any other CREATE FUNCTION goes on to
                // Translate as plain SQL.
                Command.CommandText = "INSERT OR REPLACE INTO [__functions] VALUES (@Name, @Parameters, @Body)";
                Command.Parameters.AddWithValue("@Name", Function.Groups[1].Value);
                Command.Parameters.AddWithValue("@Parameters", string.Join(",", Regex.Matches(Function.Groups[2].Value, @"@\w+").Cast<Match>().Select(m => m.Value)));
                Command.Parameters.AddWithValue("@Body", Function.Groups[3].Value);
                Command.ExecuteNonQuery();
                Command.Dispose();
                return null;
            }

            Command.CommandText = Translate(Connection, Sql);
            if (Parameters != null)
            {
                foreach (KeyValuePair<string, object> Parameter in Parameters)
                {
                    object Value = Parameter.Value ?? DBNull.Value;
                    Command.Parameters.AddWithValue(Parameter.Key, (Value is DateTime) ? Format((DateTime)Value) : Value);
                }
            }

            return Command;
        }
        #endregion Databases

        #region Translation
        /// <summary>
        /// T-SQL to SQLite: stored functions expanded, the dbo. prefix and (max) dropped, date
        /// literals and GETDATE() in the stored date format, TOP n as LIMIT n, and the date part
        /// or type argument of DATEADD, DATEPART and CONVERT quoted.
        /// </summary>
        public static string Translate(SqliteConnection Connection, string Sql)
        {
            using (SqliteCommand Command = Connection.CreateCommand())
            {
                Command.CommandText = "SELECT [Name], [Parameters], [Body] FROM [__functions]";
                using (SqliteDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        Sql = Expand(Sql, Reader.GetString(0), Reader.GetString(1).Split(','), Reader.GetString(2));
                    }
                }
            }

            Sql = Regex.Replace(Sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
            Sql = Regex.Replace(Sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            Sql = Regex.Replace(Sql, @"'(\d{4}-?\d{2}-?\d{2})(?:[T ](\d{2}:\d{2}:\d{2}(?:\.\d+)?))?'", m => DateTime.TryParseExact(m.Groups[1].Value.Replace("-", "") + (m.Groups[2].Success ? " " + m.Groups[2].Value : ""), new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFFFFFF" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime Date) ? "'" + Format(Date) + "'" : m.Value);
            Sql = Regex.Replace(Sql, @"\bGETDATE\s*\(\s*\)", "'" + Format(DateTime.Now) + "'", RegexOptions.IgnoreCase);
            Sql = Regex.Replace(Sql, @"\b(DATEADD|DATEPART|CONVERT)\s*\(\s*(\w+)\s*,", "$1('$2',", RegexOptions.IgnoreCase);

            Match Top = Regex.Match(Sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            if (Top.Success)
            {
                Sql = Sql.Remove(Top.Index, Top.Length).Insert(Top.Index, "SELECT ").TrimEnd().TrimEnd(';') + " LIMIT " + Top.Groups[1].Value;
            }

            return Sql;
        }

        /// <summary>
        /// Each call of the function Name is replaced by its body, with each parameter replaced by
        /// its argument.
        /// </summary>
        private static string Expand(string Sql, string Name, string[] Parameters, string Body)
        {
            Match Call;
            while ((Call = Regex.Match(Sql, @"(?:\[?dbo\]?\.)?\[?\b" + Name + @"\b\]?\s*\(", RegexOptions.IgnoreCase)).Success)
            {
                List<string> Arguments = new List<string>();
                int Depth = 0, Start = Call.Index + Call.Length, i = Start;
                bool bQuoted = false;

                for (; (i < Sql.Length) && (bQuoted || (Depth > 0) || (Sql[i] != ')')); i++)
                {
                    if (Sql[i] == '\'')
                    {
                        bQuoted = !bQuoted;
                    }
                    else if (!bQuoted && ((Sql[i] == '(') || (Sql[i] == ')')))
                    {
                        Depth += (Sql[i] == '(') ? 1 : -1;
                    }
                    else if (!bQuoted && (Depth == 0) && (Sql[i] == ','))
                    {
                        Arguments.Add(Sql.Substring(Start, i - Start));
                        Start = i + 1;
                    }
                }
                Arguments.Add(Sql.Substring(Start, i - Start));

                string Expanded = Body;
                for (int p = 0; p < Parameters.Length; p++)
                {
                    Expanded = Regex.Replace(Expanded, Regex.Escape(Parameters[p]) + @"\b", "(" + Arguments[p].Replace("$", "$$") + ")", RegexOptions.IgnoreCase);
                }

                Sql = Sql.Substring(0, Call.Index) + Expanded + Sql.Substring(Math.Min(i + 1, Sql.Length));
            }

            return Sql;
        }
        #endregion Translation

        #region Date functions
        public static string Format(DateTime Date)
        {
            return Date.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime ToDate(object Value)
        {
            return (Value is string) ? DateTime.Parse((string)Value, CultureInfo.InvariantCulture) : System.Convert.ToDateTime(Value, CultureInfo.InvariantCulture);
        }

        private static DateTime AddPart(DateTime Date, string Part, long Number)
        {
            switch (Part.ToLowerInvariant())
            {
                case "yy": case "yyyy": case "year": return Date.AddYears((int)Number);
                case "mm": case "m": case "month": return Date.AddMonths((int)Number);
                case "dd": case "d": case "day": return Date.AddDays(Number);
                case "hh": case "hour": return Date.AddHours(Number);
                case "mi": case "n": case "minute": return Date.AddMinutes(Number);
                case "ss": case "s": case "second": return Date.AddSeconds(Number);
                case "ms": case "millisecond": return Date.AddMilliseconds(Number);
                // SQL Server also takes parts such as week or quarter, and those throw here.
                default: throw new NotSupportedException("DATEADD " + Part);
            }
        }

        private static long DatePart(DateTime Date, string Part)
        {
            switch (Part.ToLowerInvariant())
            {
                case "yy": case "yyyy": case "year": return Date.Year;
                case "mm": case "m": case "month": return Date.Month;
                case "dd": case "d": case "day": return Date.Day;
                case "hh": case "hour": return Date.Hour;
                case "mi": case "n": case "minute": return Date.Minute;
                case "ss": case "s": case "second": return Date.Second;
                // Any other part, week and quarter included, gives the millisecond here, unlike
                // SQL Server, where those parts have their own meaning and an unknown part is an
                // error.
                default: return Date.Millisecond;
            }
        }

        private static object Convert(string Type, object Value)
        {
            switch (Type.ToUpperInvariant())
            {
                case "DATE": return Format(ToDate(Value).Date);
                case "DATETIME": return Format(ToDate(Value));
                // Any other type, such as INT or VARCHAR, returns the value unchanged, where SQL
                // Server would convert it. DATE keeps the full stored date-time text with a
                // midnight time, where SQL Server returns a date with no time part.
                default: return Value;
            }
        }
        #endregion Date functions
    }
    #endregion SqlEngine
}
