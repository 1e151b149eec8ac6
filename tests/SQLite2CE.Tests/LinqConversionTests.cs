/*
 * Feeds T-SQL SELECT statements through BuildLinqForSelectStatement and compares the LINQ query
 * text it returns, or the converter's error messages, with exact expected strings. ShopSchema
 * builds the entity classes once for the whole test class: it converts the shop database with an
 * extra OrdersArchive table, compiles the generated context and hands that assembly to a
 * TableSchemaHelper. Every conversion then uses that helper to resolve tables and columns. Convert
 * parses with the TSql100 parser and requires no parse errors, and Flat collapses whitespace so
 * the comparisons ignore line breaks and indentation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Schema.ScriptDom.Sql;
using SQLite2CELib;
using Xunit;

namespace SQLite2CE.Tests
{
    /// <summary>
    /// The entity classes as the window makes them: Converter and SqlMetal write them, the C#
    /// compiler builds them and TableSchemaHelper reads the assembly.
    /// </summary>
    public class ShopSchema
    {
        /// <summary>
        /// xUnit shares this helper with every test through the class fixture, so it is built only
        /// once, in the constructor.
        /// </summary>
        public TableSchemaHelper Helper { get; } = new TableSchemaHelper();

        public ShopSchema()
        {
            string folder = TestDatabase.NewFolder();
            var converter = new Converter();
            // One class name starting with another's tells a name from its prefix.
            string input = TestDatabase.Create(folder, TestDatabase.Shop + "CREATE TABLE OrdersArchive (Id INTEGER PRIMARY KEY, OrderId integer NOT NULL, Total real);");
            converter.Init(isVerbose: false, overwriteOutput: true, inPath: input,
                outPath: Path.Combine(folder, "shop.sdf"), reportPath: Path.Combine(folder, "report.txt"), settingsPath: string.Empty,
                skipViews: true, skipTriggers: true, skipData: false);
            converter.Convert();

            // Compile returns the assembly path, and Initialize reads the table classes from that
            // assembly.
            Helper.Initialize(TestDatabase.Compile(Path.Combine(folder, "shop.dll"), Path.Combine(folder, "shop.cs")));
        }
    }

    public class LinqConversionTests : IClassFixture<ShopSchema>
    {
        private readonly TableSchemaHelper _helper;

        public LinqConversionTests(ShopSchema schema)
        {
            _helper = schema.Helper;
        }

        /// <summary>
        /// The LINQ of the last SELECT, followed by the converter's messages, as the window shows them.
        /// </summary>
        private string Convert(string sql)
        {
            IList<Microsoft.Data.Schema.ScriptDom.ParseError> parseErrors;
            // The script must hold exactly one batch with exactly one statement, a SELECT, or
            // Single and the cast throw.
            var script = (TSqlScript)new TSql100Parser(false).Parse(new StringReader(sql), out parseErrors);
            Assert.Empty(parseErrors);
            Errors errors;
            var linq = new BuildLinqForSelectStatement().GenerateLinq((SelectStatement)script.Batches.Single().Statements.Single(), _helper, out errors);
            // When no LINQ is produced the result is only the messages joined by "|", so SELECT
            // COUNT(*) FROM Customers yields just its refusal text, and a clean conversion yields
            // only the LINQ.
            return (linq == null ? string.Empty : linq.Linq.ToString()) + string.Join("|", errors.ErrorMessages);
        }

        private static string Flat(string linq)
        {
            // Splitting on space, CR and LF and rejoining with one space turns "a\r\n   b" into "a
            // b"; tabs are not collapsed.
            return string.Join(" ", linq.Split(new[] { ' ', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void ConvertsSelectToLinq()
        {
            // Each table gets a range variable named each plus the table name, and the chosen
            // columns become members of an anonymous type named after those columns.
            Assert.Equal("from eachCustomers in context.Customers where eachCustomers.Id == 1 select new { Name = eachCustomers.Name, City = eachCustomers.City}",
                Flat(Convert("SELECT Name, City FROM Customers WHERE Id = 1")));
        }

        [Fact]
        public void WhereClauseRules()
        {
            // SELECT * selects the whole row under the table's name; parentheses are kept and AND
            // and OR become && and ||.
            Assert.Equal("from eachCustomers in context.Customers where (eachCustomers.City == \"Oslo\" || eachCustomers.City != \"Rome\" ) && eachCustomers.Id >= 1 select new {Customers = eachCustomers}",
                Flat(Convert("SELECT * FROM Customers WHERE (City = 'Oslo' OR City <> 'Rome') AND Id >= 1")));
            // BETWEEN expands to two inclusive comparisons.
            Assert.Contains("where eachOrders.Total >= 5 && eachOrders.Total <= 50 select",
                Flat(Convert("SELECT Id FROM Orders WHERE Total BETWEEN 5 AND 50")));
            // DATETIME('...') becomes DateTime.Parse of the same string.
            Assert.Contains("where eachOrders.Placed >= DateTime.Parse( \"2024-01-01\") && eachOrders.Placed <= DateTime.Parse( \"2024-12-31\") select",
                Flat(Convert("SELECT Id FROM Orders WHERE Placed BETWEEN DATETIME('2024-01-01') AND DATETIME('2024-12-31')")));
            // IS NULL and IS NOT NULL become object.Equals against null, compared with true and
            // with false.
            Assert.Contains("where object.Equals(eachCustomers.City, null) == true || object.Equals(eachCustomers.Joined, null) == false select",
                Flat(Convert("SELECT Name FROM Customers WHERE City IS NULL OR Joined IS NOT NULL")));
            // Vip is a boolean column, so the literal 1 is written as true.
            Assert.Contains("where eachCustomers.Vip == true select", Flat(Convert("SELECT Name FROM Customers WHERE Vip = 1")));
            Assert.Contains("where eachCustomers.City != \"Rome\" select", Flat(Convert("SELECT Name FROM Customers WHERE City != 'Rome'")));
            // NOT BETWEEN wraps the expanded pair in !( ).
            Assert.Contains("where !(eachOrders.Total >= 5 && eachOrders.Total <= 50) select", Flat(Convert("SELECT Id FROM Orders WHERE Total NOT BETWEEN 5 AND 50")));
            // A double quote in the SQL literal comes out as \" and a backslash as \\, so the
            // generated C# string holds the same text.
            Assert.Contains("where eachCustomers.Name == \"say \\\"hi\\\" C:\\\\x\" select", Flat(Convert("SELECT Id FROM Customers WHERE Name = 'say \"hi\" C:\\x'")));
        }

        [Fact]
        public void InnerAndLeftJoins()
        {
            // Keys are placed by table: ON o.CustomerId = c.Id still gives eachCustomers.Id equals
            // eachOrders.CustomerId, because a C# join needs the outer range variable's key on the
            // left.
            Assert.Equal("from eachCustomers in context.Customers join eachOrders in context.Orders on new { Condition0 = eachCustomers.Id } equals new { Condition0 = eachOrders.CustomerId } select new { Name = eachCustomers.Name, Total = eachOrders.Total}",
                Flat(Convert("SELECT c.Name, o.Total FROM Customers c INNER JOIN Orders o ON o.CustomerId = c.Id")));
            // LEFT JOIN goes into a group named leftJoin plus the table name, and its columns are
            // then read through the range variable over DefaultIfEmpty.
            Assert.Equal("from eachCustomers in context.Customers join eachOrders in context.Orders on new { Condition0 = eachCustomers.Id } equals new { Condition0 = eachOrders.CustomerId } into leftJoinOrdersResults from eachleftJoinOrdersResults in leftJoinOrdersResults.DefaultIfEmpty() select new { Name = eachCustomers.Name, Total = eachleftJoinOrdersResults.Total}",
                Flat(Convert("SELECT c.Name, o.Total FROM Customers c LEFT JOIN Orders o ON c.Id = o.CustomerId")));
            // The alias a must resolve to OrdersArchive, not to Orders.
            Assert.Contains("join eachOrders in context.Orders on new { Condition0 = eachOrdersArchive.OrderId } equals new { Condition0 = eachOrders.Id }",
                Flat(Convert("SELECT a.Total FROM OrdersArchive a INNER JOIN Orders o ON a.OrderId = o.Id")));
            // Conditions joined by AND become the numbered members Condition0, Condition1 and
            // Condition2, and the Total columns are read through .Value.
            Assert.Contains("on new { Condition0 = eachOrders.Id,Condition1 = eachOrders.Id,Condition2 = eachOrders.Total.Value } equals new { Condition0 = eachOrdersArchive.OrderId,Condition1 = eachOrdersArchive.Id,Condition2 = eachOrdersArchive.Total.Value }",
                Flat(Convert("SELECT o.Id FROM Orders o INNER JOIN OrdersArchive a ON o.Id = a.OrderId AND o.Id = a.Id AND o.Total = a.Total")));
            // A join nested in parentheses becomes a chain of two join clauses, with Orders joined
            // before OrdersArchive.
            Assert.Equal("from eachCustomers in context.Customers join eachOrders in context.Orders on new { Condition0 = eachCustomers.Id } equals new { Condition0 = eachOrders.CustomerId } join eachOrdersArchive in context.OrdersArchive on new { Condition0 = eachOrders.Id } equals new { Condition0 = eachOrdersArchive.OrderId } select new { Name = eachCustomers.Name}",
                Flat(Convert("SELECT c.Name FROM Customers c INNER JOIN (Orders o INNER JOIN OrdersArchive a ON o.Id = a.OrderId) ON c.Id = o.CustomerId")));
        }

        [Fact]
        public void GroupByWithAggregates()
        {
            // GROUP BY groups the range variables into "grouping". A key column becomes
            // GroupingKey plus its name, and an aggregate is named after its function, then
            // _ComputedColumn, then its position among the aggregates.
            Assert.Equal("from eachCustomers in context.Customers group new { eachCustomers } by new { eachCustomers.City } into grouping select new {GroupingKeyCity = grouping.Key.City, Count_ComputedColumn0 = grouping.Count() }",
                Flat(Convert("SELECT City, COUNT(*) FROM Customers GROUP BY City")));
            // After a join, both range variables go into the group, and each aggregate reaches its
            // column through p.eachOrders.
            Assert.EndsWith("group new { eachCustomers,eachOrders } by new { eachCustomers.Name } into grouping select new {GroupingKeyName = grouping.Key.Name,Sum_ComputedColumn0 = grouping.Sum(p => p.eachOrders.Total),Min_ComputedColumn1 = grouping.Min(p => p.eachOrders.Total),Max_ComputedColumn2 = grouping.Max(p => p.eachOrders.Total),Average_ComputedColumn3 = grouping.Average(p => p.eachOrders.Total)}",
                Flat(Convert("SELECT c.Name, SUM(o.Total), MIN(o.Total), MAX(o.Total), AVG(o.Total) FROM Customers c INNER JOIN Orders o ON c.Id = o.CustomerId GROUP BY c.Name")));
            // An expression inside an aggregate keeps its operator between the two columns.
            Assert.Contains("grouping.Sum(p => p.eachOrders.Total + p.eachOrdersArchive.Total)",
                Flat(Convert("SELECT o.Id, SUM(o.Total + a.Total) FROM Orders o INNER JOIN OrdersArchive a ON o.Id = a.OrderId GROUP BY o.Id")));
        }

        [Fact]
        public void OrderByAndDistinct()
        {
            // Each ORDER BY item gets an explicit direction, and an item without DESC is written
            // as ascending.
            Assert.Equal("from eachCustomers in context.Customers orderby eachCustomers.Name descending, eachCustomers.City ascending select new { Name = eachCustomers.Name}",
                Flat(Convert("SELECT Name FROM Customers ORDER BY Name DESC, City")));
            // A name that is no column of the query's tables passes through.
            Assert.Contains("orderby Placed ascending select", Flat(Convert("SELECT Name FROM Customers ORDER BY Placed")));
            // DISTINCT puts the query in parentheses and calls .Distinct() on it.
            Assert.Equal("(from eachCustomers in context.Customers select new { City = eachCustomers.City}).Distinct()",
                Flat(Convert("SELECT DISTINCT City FROM Customers")));
        }

        [Fact]
        public void UnionExceptAndIntersect()
        {
            const string names = "(from eachCustomers in context.Customers select new { Name = eachCustomers.Name})";
            // Member names come from the first SELECT, so the second query selects City under the
            // name Name.
            const string cities = "(from eachCustomers in context.Customers select new { Name = eachCustomers.City})";
            // A set operator is appended as a method call on the parenthesized first query.
            Assert.Equal(names + ".Union " + cities, Flat(Convert("SELECT Name FROM Customers UNION SELECT City FROM Customers")));
            // UNION ALL becomes Concat, and an ORDER BY for the whole statement wraps the set and
            // sorts through a lambda over the first query's member names.
            Assert.Equal("(" + names + ".Concat " + cities + ").OrderByDescending(p => p.Name)",
                Flat(Convert("SELECT Name FROM Customers UNION ALL SELECT City FROM Customers ORDER BY Name DESC")));
            Assert.Equal(names + ".Except " + cities, Flat(Convert("SELECT Name FROM Customers EXCEPT SELECT City FROM Customers")));
            Assert.Equal(names + ".Intersect " + cities, Flat(Convert("SELECT Name FROM Customers INTERSECT SELECT City FROM Customers")));
            // With three operands, the first two are combined first and the third is applied to
            // the result.
            Assert.Equal("(" + names + ".Union " + cities + ").Union (from eachOrders in context.Orders select new { Name = eachOrders.Id})",
                Flat(Convert("SELECT Name FROM Customers UNION SELECT City FROM Customers UNION SELECT Id FROM Orders")));
            Assert.Equal("((from eachCustomers in context.Customers where eachCustomers.Id == 1 select new { Name = eachCustomers.Name}).Distinct()).Union " + cities,
                Flat(Convert("SELECT DISTINCT Name FROM Customers WHERE Id = 1 UNION SELECT City FROM Customers")));
            // An operand with a left join still converts, and the second query follows as the
            // argument of Union.
            Assert.EndsWith(".Union (from eachOrders in context.Orders select new { Total = eachOrders.Total})",
                Flat(Convert("SELECT o.Total FROM Customers c LEFT JOIN Orders o ON c.Id = o.CustomerId UNION SELECT o.Total FROM Orders o")));
            // A second sort key becomes ThenByDescending, and the second query's Id takes the name
            // CustomerId from the first query.
            Assert.Equal("((from eachOrders in context.Orders select new { CustomerId = eachOrders.CustomerId, Id = eachOrders.Id}).Union (from eachOrders in context.Orders select new { CustomerId = eachOrders.Id, Id = eachOrders.CustomerId})).OrderBy(p => p.CustomerId).ThenByDescending(p => p.Id)",
                Flat(Convert("SELECT CustomerId, Id FROM Orders UNION SELECT Id, CustomerId FROM Orders ORDER BY CustomerId, Id DESC")));
        }

        [Fact]
        public void Subqueries()
        {
            // IN with a subquery becomes Contains on a query that selects the bare column,
            // compared with true.
            Assert.Contains("where (from eachOrders in context.Orders where eachOrders.Total > 10 select eachOrders.CustomerId).Contains(eachCustomers.Id) == true select",
                Flat(Convert("SELECT Name FROM Customers WHERE Id IN (SELECT CustomerId FROM Orders WHERE Total > 10)")));
            // NOT IN gives the same form compared with false.
            Assert.Contains("where (from eachOrders in context.Orders select eachOrders.CustomerId).Contains(eachCustomers.Id) == false select",
                Flat(Convert("SELECT Name FROM Customers WHERE Id NOT IN (SELECT CustomerId FROM Orders)")));
            // A comparison with a scalar subquery keeps that subquery's select new { ... } form
            // instead of Contains.
            Assert.Contains("where eachOrders.CustomerId == (from eachCustomers in context.Customers where eachCustomers.Name == \"Ann\" select new { Id = eachCustomers.Id}) select",
                Flat(Convert("SELECT Id FROM Orders WHERE CustomerId = (SELECT Id FROM Customers WHERE Name = 'Ann')")));
        }

        [Fact]
        public void UnsupportedSqlGivesTheConvertersMessages()
        {
            const string noTable = "Converter could not find table: Nowhere. Either the table name is entered incorrectly or it is a view on another view.";
            Assert.Equal(noTable, Convert("SELECT Name FROM Nowhere"));
            // A failing subquery adds its own message after the message for the missing table.
            Assert.Equal(noTable + "|Error converting sub query", Convert("SELECT Name FROM Customers WHERE Id IN (SELECT Id FROM Nowhere)"));
            // An aggregate in the select list without GROUP BY is refused.
            Assert.Equal("Tool currently does not support queries having agg functions in select clause without group by clause.",
                Convert("SELECT COUNT(*) FROM Customers"));
            // NOT placed before a comparison is refused as an unsupported unary expression.
            Assert.Equal("Used Unary Expression Type Is Not Supported Yet.", Convert("SELECT Name FROM Customers WHERE NOT Id = 1"));
            // RIGHT JOIN ends in the converter's general message.
            Assert.Equal("Error occured while converting the input SQL Query.",
                Convert("SELECT c.Name FROM Customers c RIGHT JOIN Orders o ON c.Id = o.CustomerId"));
        }
    }
}
