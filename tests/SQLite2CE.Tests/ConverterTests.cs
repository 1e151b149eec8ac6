/*
 * Runs the SQLite converter end to end on small SQLite files and checks the output database, the
 * report and the generated view classes. Each test builds its input in a new folder through
 * TestDatabase, converts through the Convert helper and reads results back with
 * TestDatabase.Scalar. The report always lands beside the output as report.txt, so assertions
 * about the run read that file. These tests run one after another because of the assembly-level
 * setting in ArgumentsTests.
 */
using System;
using System.IO;
using SQLite2CELib;
using Xunit;

namespace SQLite2CE.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// Wraps Init and Convert with verbose output on and the eighth Init argument,
        /// skipTriggers, always false, so triggers are always reported.
        /// </summary>
        private static void Convert(string input, string output, bool overwrite = false, string settings = null,
            bool skipViews = false, bool skipData = false)
        {
            var converter = new Converter();
            // The report path comes from the output folder: an output of /tmp/x/shop.sdf puts the
            // report at /tmp/x/report.txt.
            converter.Init(true, overwrite, input, output, Path.Combine(Path.GetDirectoryName(output), "report.txt"), settings, skipViews, false, skipData);
            converter.Convert();
        }

        private static string TableSql(string sdf, string table)
        {
            // Reads the CREATE statement that the output's sqlite_master holds for one table, with
            // the table name bound as @p0.
            return (string)TestDatabase.Scalar(sdf, "SELECT sql FROM sqlite_master WHERE name = @p0", table);
        }

        [Fact]
        public void ConvertsTablesAndRowsAndReportsTriggers()
        {
            string folder = TestDatabase.NewFolder();
            // Prices puts an integer and a decimal in one decimal column, and a text value and a
            // blob in an untyped column, so the checks below can see whether each value keeps its
            // kind.
            string input = TestDatabase.Create(folder, TestDatabase.Shop
                + "CREATE TRIGGER trgOrders AFTER INSERT ON Orders BEGIN UPDATE Customers SET City = 'Rome' WHERE Id = NEW.CustomerId; END;"
                + "CREATE TABLE Prices (Id INTEGER PRIMARY KEY, Price decimal(10,2), Note); INSERT INTO Prices VALUES (1, 80, 'first'), (2, 250.5, x'0102');");
            string output = Path.Combine(folder, "shop.sdf");

            Convert(input, output);

            // INTEGER PRIMARY KEY becomes bigint NOT NULL with a separate PRIMARY KEY clause, real
            // becomes float and datetime stays datetime.
            Assert.Equal("CREATE TABLE [Orders] ([Id] bigint NOT NULL, [CustomerId] bigint NOT NULL, [Total] float, [Placed] datetime, PRIMARY KEY ([Id]))", TableSql(output, "Orders"));
            Assert.Equal(2L, TestDatabase.Scalar(output, "SELECT COUNT(*) FROM Customers"));
            Assert.Equal(99.9, TestDatabase.Scalar(output, "SELECT Total FROM Orders WHERE Id = 3"));
            // Concatenating with '' reads the stored value as text, so the date must arrive
            // unchanged as 2024-01-05.
            Assert.Equal("2024-01-05", TestDatabase.Scalar(output, "SELECT Joined || '' FROM Customers WHERE Id = 1"));
            Assert.Equal("250.5", TestDatabase.Scalar(output, "SELECT Price || '' FROM Prices WHERE Id = 2"));
            // The untyped Note column must keep x'0102' as a blob.
            Assert.Equal("blob 0102", TestDatabase.Scalar(output, "SELECT typeof(Note) || ' ' || hex(Note) FROM Prices WHERE Id = 2"));
            string report = File.ReadAllText(Path.Combine(folder, "report.txt"));
            Assert.Contains("Table Orders: 3 rows", report);
            // A trigger is not converted; the report names it and repeats its body.
            Assert.Contains("Trigger trgOrders not converted", report);
            Assert.Contains("UPDATE Customers SET City = 'Rome'", report);
        }

        [Fact]
        public void MapsDeclaredTypesThroughTheSettings()
        {
            const string script = "CREATE TABLE Items (A integer, B text, C varchar(20), D clob, E real, F double, G decimal(10,2), H numeric, I boolean, J date, K timestamp, L blob, M);";
            string folder = TestDatabase.NewFolder();
            string output = Path.Combine(folder, "items.sdf");
            Convert(TestDatabase.Create(folder, script), output);
            // With no settings file, every text type becomes nvarchar(500) whatever its declared
            // length, decimal keeps its precision and scale, boolean becomes bit, and blob and
            // untyped columns become image.
            Assert.Equal("CREATE TABLE [Items] ([A] bigint, [B] nvarchar(500), [C] nvarchar(500), [D] nvarchar(500), [E] float, [F] float, [G] numeric(10,2), [H] numeric, [I] bit, [J] datetime, [K] datetime, [L] image, [M] image)",
                TableSql(output, "Items"));

            string settings = Path.Combine(folder, "settings.xml");
            // The settings file sets the text length, the name for integer columns and the type
            // name used as the default.
            File.WriteAllText(settings, "<ConverterSettings><MaxNCharLength>100</MaxNCharLength><IntegerTypeName>int</IntegerTypeName><DefaultDataTypeName>ntext</DefaultDataTypeName></ConverterSettings>");
            // Reconverts the shop.sqlite that Create wrote in this folder, overwriting items.sdf,
            // now with the settings file.
            Convert(Path.Combine(folder, "shop.sqlite"), output, overwrite: true, settings: settings);
            Assert.StartsWith("CREATE TABLE [Items] ([A] int, [B] nvarchar(100), ", TableSql(output, "Items"));
            // The blob column L also takes the default name ntext, the same as the untyped column
            // M.
            Assert.EndsWith("[L] ntext, [M] ntext)", TableSql(output, "Items"));
        }

        [Fact]
        public void RefusesMissingInputAndExistingOutput()
        {
            string folder = TestDatabase.NewFolder();
            string output = Path.Combine(folder, "shop.sdf");
            // A missing input raises FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Convert(Path.Combine(folder, "missing.sqlite"), output));

            string input = TestDatabase.Create(folder, TestDatabase.Shop);
            Convert(input, output);
            // Without overwrite, an existing output is refused with an IOException, and the
            // earlier output keeps its two customers.
            var refusal = Assert.Throws<IOException>(() => Convert(input, output, skipData: true));
            Assert.Contains("already exists", refusal.Message);
            Assert.Equal(2L, TestDatabase.Scalar(output, "SELECT COUNT(*) FROM Customers"));

            // With overwrite the file is replaced, and skipData leaves the tables empty, so the
            // count goes from 2 to 0.
            Convert(input, output, overwrite: true, skipData: true);
            Assert.Equal(0L, TestDatabase.Scalar(output, "SELECT COUNT(*) FROM Customers"));
        }

        [Fact]
        public void WritesAClassForEachView()
        {
            string folder = TestDatabase.NewFolder();
            // BigOrders and CityTotals join two tables, and FirstName uses LIMIT.
            string input = TestDatabase.Create(folder, TestDatabase.Shop + @"
CREATE VIEW BigOrders AS SELECT o.Id, c.Name, o.Total FROM Orders o INNER JOIN Customers c ON o.CustomerId = c.Id WHERE o.Total > 10;
CREATE VIEW CityTotals AS SELECT c.City, SUM(o.Total) FROM Customers c INNER JOIN Orders o ON c.Id = o.CustomerId GROUP BY c.City;
CREATE VIEW FirstName AS SELECT Name FROM Customers ORDER BY Name LIMIT 1;");

            Convert(input, Path.Combine(folder, "shop.sdf"));

            Assert.Contains("View CityTotals written to", File.ReadAllText(Path.Combine(folder, "report.txt")));
            // LIMIT is no T-SQL: a class without it would return every row.
            Assert.Contains("View FirstName not converted", File.ReadAllText(Path.Combine(folder, "report.txt")));
            // Each view class gets a GetResults method that takes the context class, which is
            // named shop after the output file.
            Assert.Contains("IEnumerable<BigOrders> GetResults(shop context)", File.ReadAllText(Path.Combine(folder, "BigOrders.cs")));
            // The context shop.cs and both view classes must compile together with the references
            // that Compile uses.
            TestDatabase.Compile(Path.Combine(folder, "views.dll"),
                Path.Combine(folder, "shop.cs"), Path.Combine(folder, "BigOrders.cs"), Path.Combine(folder, "CityTotals.cs"));

            string skipped = TestDatabase.NewFolder();
            // With skipViews, no view class is written, only the database, the report and the
            // context class.
            Convert(input, Path.Combine(skipped, "shop.sdf"), skipViews: true);
            var files = Array.ConvertAll(Directory.GetFiles(skipped), Path.GetFileName);
            // Sorting gives a fixed order for the comparison, since Directory.GetFiles promises
            // none.
            Array.Sort(files);
            Assert.Equal(new[] { "report.txt", "shop.cs", "shop.sdf" }, files);

            // A member named as its class does not compile: no view converts, and the run ends with its report.
            string noClasses = TestDatabase.NewFolder();
            Convert(TestDatabase.Create(noClasses, TestDatabase.Shop + "CREATE TABLE Tag (Id INTEGER PRIMARY KEY, Tag text); CREATE VIEW Names AS SELECT Name FROM Customers;"),
                Path.Combine(noClasses, "shop.sdf"));
            // Even in that case the run still writes its report, and the report names the view.
            Assert.Contains("View Names not converted", File.ReadAllText(Path.Combine(noClasses, "report.txt")));
        }
    }
}
