// Stand-in for the Windows SDK's SqlMetal.exe, which no registry serves. It takes the form that
// LinqToSqlClassGenerator uses, SqlMetal.exe "<sdf path>" /code:"<file>", reads the tables of the
// .sdf (the SQLite file that stubs/SqlServerCe keeps) and writes their LINQ to SQL classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlMetal
{
    class Program
    {
        static int Main(string[] args)
        {
            string sdfPath = args.FirstOrDefault(eachArg => !eachArg.StartsWith("/code:", StringComparison.OrdinalIgnoreCase));
            string codePath = args.Where(eachArg => eachArg.StartsWith("/code:", StringComparison.OrdinalIgnoreCase)).Select(eachArg => eachArg.Substring(6)).FirstOrDefault();
            if (sdfPath == null || codePath == null)
            {
                Console.Error.WriteLine("Usage: SqlMetal.exe \"<sdf path>\" /code:\"<file>\"");
                return 1;
            }

            // The class takes the file's name, made a C# name: "my-shop" becomes "my_shop", "2024" "_2024".
            string contextName = Regex.Replace(Path.GetFileNameWithoutExtension(sdfPath), @"\W", "_");
            if (char.IsDigit(contextName[0]))
            {
                contextName = "_" + contextName;
            }
            var context = new StringBuilder();
            var entities = new StringBuilder();
            context.AppendLine("public partial class " + contextName + " : DataContext");
            context.AppendLine("{");
            context.AppendLine("    private static MappingSource mappingSource = new AttributeMappingSource();");
            // The connection string constructor, then the three that LinqToSqlClassGenerator
            // comments out: each signature on one line, the body closing on the first line with "}".
            foreach (var parameters in new[] { "string connection", "System.Data.IDbConnection connection", "string connection, System.Data.Linq.Mapping.MappingSource mappingSource", "System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource" })
            {
                context.AppendLine();
                context.AppendLine("    public " + contextName + "(" + parameters + ") :");
                context.AppendLine("        base(connection, mappingSource)");
                context.AppendLine("    {");
                context.AppendLine("    }");
            }

            using (var connection = new SqliteConnection("Data Source=" + sdfPath))
            {
                connection.Open();
                foreach (var table in ReadTableNames(connection))
                {
                    string className = table.Replace(" ", string.Empty);
                    context.AppendLine();
                    context.AppendLine("    public Table<" + className + "> " + className);
                    context.AppendLine("    {");
                    context.AppendLine("        get { return this.GetTable<" + className + ">(); }");
                    context.AppendLine("    }");
                    WriteEntity(connection, table, className, entities);
                    Console.WriteLine("Table " + table + ": class " + className);
                }
            }
            context.AppendLine("}");

            File.WriteAllText(codePath, "using System;" + Environment.NewLine + "using System.Data.Linq;" + Environment.NewLine
                + "using System.Data.Linq.Mapping;" + Environment.NewLine + Environment.NewLine + context + entities);
            Console.WriteLine("Classes written to " + codePath);
            return 0;
        }

        private static List<string> ReadTableNames(SqliteConnection connection)
        {
            var tables = new List<string>();
            using (var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = @type ORDER BY rowid", connection))
            {
                command.Parameters.AddWithValue("@type", "table");
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
            }
            return tables;
        }

        private static void WriteEntity(SqliteConnection connection, string table, string className, StringBuilder entities)
        {
            entities.AppendLine();
            entities.AppendLine("[Table(Name = \"" + table + "\")]");
            entities.AppendLine("public partial class " + className);
            entities.AppendLine("{");
            using (var command = new SqliteCommand("SELECT name, type, \"notnull\", pk FROM pragma_table_info(@table)", connection))
            {
                command.Parameters.AddWithValue("@table", table);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        bool isKey = reader.GetInt64(3) > 0;
                        bool canBeNull = reader.GetInt64(2) == 0 && !isKey;
                        entities.AppendLine("    [Column(Name = \"" + reader.GetString(0) + "\"" + (isKey ? ", IsPrimaryKey = true" : string.Empty)
                            + ", CanBeNull = " + (canBeNull ? "true" : "false") + ")]");
                        // Each column becomes an auto-property, and its Column attribute carries
                        // only Name, IsPrimaryKey and CanBeNull. The real SqlMetal gives entity
                        // classes private storage fields and property change notifications, and
                        // its Column attributes also set Storage and DbType.
                        entities.AppendLine("    public " + ClrType(reader.GetString(1), canBeNull) + " " + reader.GetString(0).Replace(" ", string.Empty) + " { get; set; }");
                    }
                }
            }
            entities.AppendLine("}");
        }

        /// <summary>
        /// The C# type of an SQL CE column type; a value type that allows null becomes Nullable.
        /// </summary>
        private static string ClrType(string ceType, bool canBeNull)
        {
            string type = ceType.ToLowerInvariant();
            string[] names = { "bigint", "int", "smallint", "tinyint", "bit", "float", "real", "numeric", "decimal", "money", "datetime", "uniqueidentifier" };
            string[] valueTypes = { "long", "int", "short", "byte", "bool", "double", "float", "decimal", "decimal", "decimal", "DateTime", "Guid" };
            int index = Array.FindIndex(names, eachName => type == eachName || type.StartsWith(eachName + "(", StringComparison.Ordinal));
            if (index >= 0)
            {
                return canBeNull ? "Nullable<" + valueTypes[index] + ">" : valueTypes[index];
            }
            if (type.Contains("char") || type.Contains("text"))
            {
                return "string";
            }
            return type.Contains("binary") || type == "image" || type == "rowversion" ? "byte[]" : "object";
        }
    }
}
