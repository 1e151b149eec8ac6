// Stand-in for Visual Studio 2010's T-SQL parser (Microsoft.Data.Schema.ScriptDom and .Sql), which no
// registry serves. It holds only the classes, properties and enum members that SQLite2CELib and
// SQLite2CEUI use; TSql100Parser fills them from NuGet's Microsoft.SqlServer.TransactSql.ScriptDom.
using System.Collections.Generic;

namespace Microsoft.Data.Schema.ScriptDom
{
    public class ParseError
    {
        public string Message { get; set; }
    }
}

namespace Microsoft.Data.Schema.ScriptDom.Sql
{
    public abstract class TSqlFragment { }

    public class TSqlScript : TSqlFragment
    {
        public IList<TSqlBatch> Batches { get; } = new List<TSqlBatch>();
    }

    public class TSqlBatch : TSqlFragment
    {
        public IList<TSqlStatement> Statements { get; } = new List<TSqlStatement>();
    }

    public abstract class TSqlStatement : TSqlFragment { }

    public class SelectStatement : TSqlStatement
    {
        public QueryExpression QueryExpression { get; set; }
        public OrderByClause OrderByClause { get; set; }
    }

    public abstract class QueryExpression : TSqlFragment { }

    public class QuerySpecification : QueryExpression
    {
        public UniqueRowFilter UniqueRowFilter { get; set; }
        public IList<TSqlFragment> SelectElements { get; } = new List<TSqlFragment>();
        public IList<TableSource> FromClauses { get; } = new List<TableSource>();
        public WhereClause WhereClause { get; set; }
        public GroupByClause GroupByClause { get; set; }
    }

    public class BinaryQueryExpression : QueryExpression
    {
        public QueryExpression FirstQueryExpression { get; set; }
        public QueryExpression SecondQueryExpression { get; set; }
        public BinaryQueryExpressionType BinaryQueryExpressionType { get; set; }
        public bool All { get; set; }
    }

    public enum BinaryQueryExpressionType { Union, Except, Intersect }

    public enum UniqueRowFilter { NotSpecified, Distinct }

    public class OrderByClause : TSqlFragment
    {
        public IList<ExpressionWithSortOrder> OrderByElements { get; } = new List<ExpressionWithSortOrder>();
    }

    public class ExpressionWithSortOrder : TSqlFragment
    {
        public Expression Expression { get; set; }
        public SortOrder SortOrder { get; set; }
    }

    public enum SortOrder { Ascending, Descending }

    public abstract class TableSource : TSqlFragment { }

    public class SchemaObjectTableSource : TableSource
    {
        public SchemaObjectName SchemaObject { get; set; }
        public Identifier Alias { get; set; }
    }

    public class SchemaObjectName : TSqlFragment
    {
        public IList<Identifier> Identifiers { get; } = new List<Identifier>();
    }

    public class Identifier : TSqlFragment
    {
        public string Value { get; set; }
    }

    public class QualifiedJoin : TableSource
    {
        public TableSource FirstTableSource { get; set; }
        public TableSource SecondTableSource { get; set; }
        public Expression SearchCondition { get; set; }
        public QualifiedJoinType QualifiedJoinType { get; set; }
    }

    public enum QualifiedJoinType { Inner, LeftOuter, RightOuter, FullOuter }

    public class WhereClause : TSqlFragment
    {
        public Expression SearchCondition { get; set; }
    }

    public class GroupByClause : TSqlFragment
    {
        public IList<GroupingSpecification> GroupingSpecifications { get; } = new List<GroupingSpecification>();
    }

    public abstract class GroupingSpecification : TSqlFragment { }

    public class ExpressionGroupingSpecification : GroupingSpecification
    {
        public Expression Expression { get; set; }
    }

    public class SelectColumn : TSqlFragment
    {
        public Expression Expression { get; set; }
    }

    public abstract class Expression : TSqlFragment { }

    public class Column : Expression
    {
        public IList<Identifier> Identifiers { get; } = new List<Identifier>();
        public ColumnType ColumnType { get; set; }
    }

    public enum ColumnType { Regular, Wildcard }

    public class Literal : Expression
    {
        public string Value { get; set; }
        public LiteralType LiteralType { get; set; }
    }

    public enum LiteralType { Integer, Real, Money, Binary, String, Null, Default, Max, Odbc, Identifier, Numeric }

    public class BinaryExpression : Expression
    {
        public Expression FirstExpression { get; set; }
        public Expression SecondExpression { get; set; }
        public BinaryExpressionType BinaryExpressionType { get; set; }
    }

    public enum BinaryExpressionType
    {
        Add, Subtract, Multiply, Divide, Modulo, BitwiseAnd, BitwiseOr, BitwiseXor, And, Or,
        Equals, GreaterThan, LessThan, GreaterThanOrEqualTo, LessThanOrEqualTo, NotEqualToBrackets,
        NotEqualToExclamation, NotLessThan, NotGreaterThan, LeftOuterJoin, RightOuterJoin
    }

    public class ParenthesisExpression : Expression
    {
        public Expression Expression { get; set; }
    }

    public class UnaryExpression : Expression
    {
        public Expression Expression { get; set; }
        public UnaryExpressionType UnaryExpressionType { get; set; }
    }

    public enum UnaryExpressionType { Positive, Negative, BitwiseNot, Not, IsNull, IsNotNull }

    public class TernaryExpression : Expression
    {
        public Expression FirstExpression { get; set; }
        public Expression SecondExpression { get; set; }
        public Expression ThirdExpression { get; set; }
        public TernaryExpressionType TernaryExpressionType { get; set; }
    }

    public enum TernaryExpressionType { Between, NotBetween }

    public class FunctionCall : Expression
    {
        public Identifier FunctionName { get; set; }
        public IList<Expression> Parameters { get; } = new List<Expression>();
    }

    public class InPredicate : Expression
    {
        public Expression Expression { get; set; }
        public Subquery Subquery { get; set; }
        public bool NotDefined { get; set; }
    }

    public class Subquery : Expression
    {
        public QueryExpression QueryExpression { get; set; }
    }
}
