/*
 * Copies an SQLite file into a new SQL CE file, then generates C# classes for the result and a
 * text report. Init stores the paths and switches, and Convert reads them. Convert reads settings
 * and sqlite_master once, creates and fills each user table through ConvertTable (which uses
 * MapType and CopyRows), collects trigger and view entries, then calls GenerateClasses and
 * WriteReport. Every stage after the settings appends to the shared _sbReport, which is written
 * only at the end, so a thrown failure leaves no report.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Mono.Data.Sqlite;

namespace SQLite2CELib
{
    /// <summary>
    /// Converts an SQLite database into an SQL CE database: its tables and rows, the LINQ to SQL
    /// classes of the result and a class for each view. SQL CE has no triggers, so they are only
    /// reported. Failures are thrown, since the window's worker learns of them only that way.
    /// </summary>
    public class Converter
    {
        #region Fields

        /// <summary>
        /// Adds a row-count line per table to the report and is passed on to the class generator.
        /// </summary>
        private bool _isVerbose;
        private bool _overwriteOutput;
        private string _inPath;
        private string _outPath;
        private string _reportPath;
        private string _settingsPath;
        private bool _skipViews;
        private bool _skipTriggers;
        private bool _skipData;
        /// <summary>
        /// Set by Convert before any table is read; MapType reads it, so MapType works only within
        /// a Convert call.
        /// </summary>
        private ConverterSettings _settings;
        /// <summary>
        /// Recreated at the start of each Convert, so a second run on one instance starts a fresh
        /// report.
        /// </summary>
        private StringBuilder _sbReport;

        #endregion

        #region Public Methods

        /// <summary>
        /// Stores the options without checking any of them; Convert reads them all, so Init must
        /// run first and may run again to reuse the instance.
        /// </summary>
        public void Init(bool isVerbose, bool overwriteOutput, string inPath, string outPath, string reportPath,
            string settingsPath, bool skipViews, bool skipTriggers, bool skipData)
        {
            _isVerbose = isVerbose;
            _overwriteOutput = overwriteOutput;
            _inPath = inPath;
            _outPath = outPath;
            _reportPath = reportPath;
            _settingsPath = settingsPath;
            _skipViews = skipViews;
            _skipTriggers = skipTriggers;
            _skipData = skipData;
        }

        public void Convert()
        {
            _sbReport = new StringBuilder();
            // Settings are read before the input check, so an unreadable settings file fails first
            // even when the input is missing too.
            _settings = ReadSettings();

            if (!File.Exists(_inPath))
            {
                throw new FileNotFoundException("Input database does not exist: " + _inPath, _inPath);
            }
            // CreateDatabase below refuses an existing file, so an existing output is either an
            // error or is deleted first.
            if (File.Exists(_outPath))
            {
                if (!_overwriteOutput)
                {
                    throw new IOException("Output database already exists: " + _outPath + ". Use --f to overwrite it.");
                }
                // The old output is deleted before the input is read, so after a later failure it
                // is gone, not restored.
                File.Delete(_outPath);
            }

            _sbReport.AppendLine("Converting " + _inPath + " to " + _outPath);
            var views = new List<ViewInfo>();
            using (var liteConnection = new SqliteConnection("Data Source=" + _inPath))
            {
                liteConnection.Open();
                // Read once and reused for the tables here and for the triggers and views after
                // the SQL CE connection closes.
                var schema = ReadSchema(liteConnection);
                string ceConnectionString = "Data Source=" + _outPath;
                new SqlCeEngine(ceConnectionString).CreateDatabase();
                using (var ceConnection = new SqlCeConnection(ceConnectionString))
                {
                    ceConnection.Open();
                    // Only table entries are created, in sqlite_master order, and internal tables
                    // such as sqlite_sequence are skipped by their prefix; index entries match no
                    // branch here or below, so indexes are not carried over.
                    foreach (var table in schema.Where(eachEntry => eachEntry[0] == "table" && !eachEntry[1].StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)))
                    {
                        ConvertTable(liteConnection, ceConnection, table[1]);
                    }
                }

                // Triggers only go into the report with their SQL, and are left out entirely when
                // skipped; views are only collected here and turned into classes after the
                // database is closed.
                foreach (var entry in schema)
                {
                    if (entry[0] == "trigger" && !_skipTriggers)
                    {
                        _sbReport.AppendLine("Trigger " + entry[1] + " not converted, SQL CE has no triggers:");
                        _sbReport.AppendLine(entry[2]);
                    }
                    else if (entry[0] == "view" && !_skipViews)
                    {
                        // The class is built from the view's query, the text after "AS".
                        var query = Regex.Match(entry[2], @"\bAS\s+(SELECT\b.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        // For "CREATE VIEW v AS SELECT a AS b FROM t" the leftmost AS before
                        // SELECT matches, giving "SELECT a AS b FROM t"; with no match ViewQuery
                        // is an empty string, not null.
                        views.Add(new ViewInfo { ViewName = entry[1], ViewQuery = query.Groups[1].Value });
                    }
                }
            }

            GenerateClasses(views);
            WriteReport();
        }

        #endregion

        #region Private Methods

        private ConverterSettings ReadSettings()
        {
            if (string.IsNullOrEmpty(_settingsPath))
            {
                return new ConverterSettings();
            }
            using (var settingsFile = File.OpenRead(_settingsPath))
            {
                // Malformed XML makes Deserialize throw InvalidOperationException, which reaches
                // the caller like any other failure.
                return (ConverterSettings)new XmlSerializer(typeof(ConverterSettings)).Deserialize(settingsFile);
            }
        }

        /// <summary>
        /// Each entry of sqlite_master as its type, name and SQL, in the order they were created.
        /// </summary>
        private List<string[]> ReadSchema(SqliteConnection liteConnection)
        {
            var schema = new List<string[]>();
            using (var command = new SqliteCommand("SELECT type, name, sql FROM sqlite_master ORDER BY rowid", liteConnection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // sql is NULL for indexes SQLite creates itself; it becomes an empty string,
                    // so entry[2] is never null for the regex and the report.
                    schema.Add(new[] { reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? string.Empty : reader.GetString(2) });
                }
            }
            return schema;
        }

        private void ConvertTable(SqliteConnection liteConnection, SqlCeConnection ceConnection, string tableName)
        {
            var columnDefinitions = new List<string>();
            var columnNames = new List<string>();
            // Keyed by pk, the column's 1-based place in the primary key, so a composite key keeps
            // key order: PRIMARY KEY (b, a) over columns a, b gives a=2, b=1 and the constraint
            // ([b], [a]).
            var primaryKey = new SortedList<long, string>();
            // notnull is quoted because it is an SQLite keyword; pk is 0 for a column outside the
            // primary key.
            using (var command = new SqliteCommand("SELECT name, type, \"notnull\", pk FROM pragma_table_info(@table)", liteConnection))
            {
                command.Parameters.AddWithValue("@table", tableName);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Brackets let names with spaces or reserved words through both the CREATE
                        // and the INSERT, which reuse these strings.
                        string columnName = "[" + reader.GetString(0) + "]";
                        bool isKey = reader.GetInt64(3) > 0;
                        columnNames.Add(columnName);
                        // A primary key column is never null in SQL CE.
                        columnDefinitions.Add(columnName + " " + MapType(reader.IsDBNull(1) ? string.Empty : reader.GetString(1))
                            + (reader.GetInt64(2) != 0 || isKey ? " NOT NULL" : string.Empty));
                        if (isKey)
                        {
                            primaryKey.Add(reader.GetInt64(3), columnName);
                        }
                    }
                }
            }
            // A table without a declared key gets no constraint, and its rowid is not copied,
            // since only the listed columns are read.
            if (primaryKey.Count > 0)
            {
                columnDefinitions.Add("PRIMARY KEY (" + string.Join(", ", primaryKey.Values) + ")");
            }

            using (var command = new SqlCeCommand("CREATE TABLE [" + tableName + "] (" + string.Join(", ", columnDefinitions) + ")", ceConnection))
            {
                command.ExecuteNonQuery();
            }

            // With data skipped the count is 0, so a verbose report still lists each table, with 0
            // rows.
            int rowCount = _skipData ? 0 : CopyRows(liteConnection, ceConnection, tableName, columnNames);
            if (_isVerbose)
            {
                _sbReport.AppendLine(string.Format(CultureInfo.InvariantCulture, "Table {0}: {1} rows", tableName, rowCount));
            }
        }

        private int CopyRows(SqliteConnection liteConnection, SqlCeConnection ceConnection, string tableName, List<string> columnNames)
        {
            int rowCount = 0;
            // Parameters are named by position, so columns [a], [b] of t give INSERT INTO [t]
            // ([a], [b]) VALUES (@p0, @p1), whatever the column names are.
            string insert = "INSERT INTO [" + tableName + "] (" + string.Join(", ", columnNames) + ") VALUES ("
                + string.Join(", ", columnNames.Select((eachColumn, index) => "@p" + index)) + ")";
            // All rows of a table go in under one transaction; if a row fails, disposing the
            // uncommitted transaction rolls them back, while the table created earlier stays.
            using (var transaction = ceConnection.BeginTransaction())
            // "+" is a no-op in SQLite that leaves each value as stored: a bare column is read as its
            // declared type, which turns REAL into float and fails on a date column holding other text.
            using (var select = new SqliteCommand("SELECT +" + string.Join(", +", columnNames) + " FROM [" + tableName + "]", liteConnection))
            using (var reader = select.ExecuteReader())
            using (var command = new SqlCeCommand(insert, ceConnection))
            {
                command.Transaction = transaction;
                for (int index = 0; index < columnNames.Count; index++)
                {
                    // Built once and reused for every row; parameter i takes reader column i,
                    // since both statements list columnNames in the same order.
                    command.Parameters.AddWithValue("@p" + index, DBNull.Value);
                }
                while (reader.Read())
                {
                    for (int index = 0; index < columnNames.Count; index++)
                    {
                        // Each value goes in with its own type, not the one its parameter took first.
                        command.Parameters[index].ResetDbType();
                        command.Parameters[index].Value = reader.GetValue(index);
                    }
                    command.ExecuteNonQuery();
                    rowCount++;
                }
                // Reached only after the last row; an empty table commits nothing and returns 0.
                transaction.Commit();
            }
            return rowCount;
        }

        /// <summary>
        /// Maps an SQLite declared type to an SQL CE type by the words it contains.
        /// </summary>
        private string MapType(string declaredType)
        {
            // Tests run in order and the first match wins, so "BIGINT" maps to the integer type,
            // and so does "FLOATING POINT", because INT is tested before FLOA.
            string type = declaredType.ToUpperInvariant();
            if (type.Contains("INT"))
            {
                return _settings.IntegerTypeName;
            }
            if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT"))
            {
                // Every text type gets the same length from the settings, so VARCHAR(20) becomes
                // nvarchar(MaxNCharLength).
                return string.Format(CultureInfo.InvariantCulture, "nvarchar({0})", _settings.MaxNCharLength);
            }
            if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
            {
                return "float";
            }
            // "DECIMAL(10, 2)" gives "numeric(10, 2)"; a bare NUMERIC gives "numeric" with no
            // size.
            if (type.Contains("DEC") || type.Contains("NUM"))
            {
                // A declared precision and scale, such as (10,2), are kept.
                return "numeric" + Regex.Match(type, @"\(\s*\d+\s*(,\s*\d+\s*)?\)").Value;
            }
            if (type.Contains("BOOL"))
            {
                return "bit";
            }
            // DATETIME and TIMESTAMP land here, since none of the earlier words occur in them.
            if (type.Contains("DATE") || type.Contains("TIME"))
            {
                return "datetime";
            }
            // BLOB, an empty declared type and any unrecognised name fall through to the
            // configured default.
            return _settings.DefaultDataTypeName;
        }

        /// <summary>
        /// Has SqlMetal write the LINQ to SQL classes beside the .sdf, then a class for each view.
        /// </summary>
        private void GenerateClasses(List<ViewInfo> views)
        {
            string outDir = new FileInfo(_outPath).DirectoryName;
            // The result is combined with the output folder, so it is used as a name relative to
            // it; the classes are generated whether or not there are views.
            string classesPath = Path.Combine(outDir, new LinqToSqlClassGenerator().Generate(_outPath, _sbReport, _isVerbose));
            _sbReport.AppendLine("LINQ to SQL classes written to " + classesPath);
            if (_skipViews)
            {
                return;
            }

            // A view file left by an earlier run is removed, so only files written now are reported.
            foreach (var view in views)
            {
                File.Delete(ViewPath(outDir, view));
            }
            // All views go to the generator in one call; success is judged below only by whether
            // each view's file now exists.
            new ViewCodeGeneratorController().GenerateClassForView(new ViewCodeGenCtrlInput
            {
                Views = views,
                DirectoryForViewCsFile = outDir,
                LocationOfSqlMetalClasses = classesPath
            });
            foreach (var view in views)
            {
                string viewPath = ViewPath(outDir, view);
                _sbReport.AppendLine(File.Exists(viewPath)
                    ? "View " + view.ViewName + " written to " + viewPath
                    : "View " + view.ViewName + " not converted");
            }
        }

        /// <summary>
        /// The file that ViewCodeGenerator writes for a view.
        /// </summary>
        private static string ViewPath(string outDir, ViewInfo view)
        {
            // Only spaces are removed, so "Order Details" maps to OrderDetails.cs; other
            // characters stay as they are.
            return Path.Combine(outDir, view.ViewName.Replace(" ", string.Empty) + ".cs");
        }

        private void WriteReport()
        {
            // With no report path the report goes to the console; otherwise an existing file at
            // that path is replaced.
            if (string.IsNullOrEmpty(_reportPath))
            {
                Console.Write(_sbReport.ToString());
            }
            else
            {
                File.WriteAllText(_reportPath, _sbReport.ToString());
            }
        }

        #endregion
    }
}
