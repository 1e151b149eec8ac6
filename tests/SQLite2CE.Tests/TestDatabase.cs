/*
 * Helpers shared by the tests to make SQLite inputs, read values back and compile generated code.
 * NewFolder gives each test its own directory under the temp path, Create writes shop.sqlite there
 * from a script, Scalar runs one query with positional @p parameters, and Compile builds generated
 * sources into an assembly and fails the test on any compiler error.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Mono.Data.Sqlite;
using Xunit;

namespace SQLite2CE.Tests
{
    /// <summary>
    /// SQLite files made for a test, each in a new folder of its own, and the generated classes compiled.
    /// </summary>
    static class TestDatabase
    {
        /// <summary>
        /// Two customers and three orders. Bob's City, Joined and Vip are NULL and order 3 has no
        /// Placed date, so every conversion meets nulls.
        /// </summary>
        public const string Shop = @"
CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, City varchar(20), Joined date, Vip boolean);
CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId integer NOT NULL REFERENCES Customers(Id), Total real, Placed datetime);
INSERT INTO Customers VALUES (1, 'Ann', 'Oslo', '2024-01-05', 1), (2, 'Bob', NULL, NULL, NULL);
INSERT INTO Orders VALUES (1, 1, 20.5, '2024-02-01'), (2, 1, 7, '2024-03-01'), (3, 2, 99.9, NULL);";

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so each call makes a new folder.
            string folder = Path.Combine(Path.GetTempPath(), "SQLite2CE.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Create(string folder, string script)
        {
            // The file name is always shop.sqlite, which ConverterTests relies on when it reopens
            // the input by that path.
            string path = Path.Combine(folder, "shop.sqlite");
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                using (var command = new SqliteCommand(script, connection))
                {
                    // The tests pass scripts with several statements and rely on all of them being
                    // run by this call.
                    command.ExecuteNonQuery();
                }
            }
            return path;
        }

        public static object Scalar(string path, string sql, params object[] values)
        {
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                {
                    for (int index = 0; index < values.Length; index++)
                    {
                        // Values bind in order: the first becomes @p0 and the second @p1.
                        command.Parameters.AddWithValue("@p" + index, values[index]);
                    }
                    // ExecuteScalar returns the first column of the first row, such as 2L for
                    // COUNT(*), which is why the tests compare with long literals.
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Compiles generated classes with the references that the window gives them.
        /// </summary>
        public static string Compile(string assembly, params string[] sources)
        {
            // These references are what the generated LINQ to SQL classes need, and the second
            // argument names the output assembly.
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Data.dll", "System.Core.dll", "System.Data.Linq.dll" }, assembly);
            // Asserting an empty error collection makes a failure show every compiler error.
            Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromFile(parameters, sources).Errors);
            return assembly;
        }
    }
}
