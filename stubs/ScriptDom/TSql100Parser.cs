// Stand-in for Visual Studio 2010's TSql100Parser: parses with NuGet's
// Microsoft.SqlServer.TransactSql.ScriptDom and translates its tree into the old classes of Dom.cs.
// A node that the project never reads stays untranslated (null), so the converters report it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using N = Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Microsoft.Data.Schema.ScriptDom.Sql
{
    public class TSql100Parser
    {
        private readonly N.TSql100Parser _parser;

        public TSql100Parser(bool initialQuotedIdentifiers)
        {
            _parser = new N.TSql100Parser(initialQuotedIdentifiers);
        }

        public TSqlFragment Parse(TextReader input, out IList<ParseError> errors)
        {
            IList<N.ParseError> found;
            var parsed = _parser.Parse(input, out found) as N.TSqlScript;
            errors = found.Select(e => new ParseError { Message = e.Message }).ToList();
            if (parsed == null)
            {
                return null;
            }

            var script = new TSqlScript();
            foreach (var parsedBatch in parsed.Batches)
            {
                var batch = new TSqlBatch();
                // Only SELECT statements are copied into the batch in this stub, while the Visual
                // Studio parser keeps every statement of a batch.
                foreach (var select in parsedBatch.Statements.OfType<N.SelectStatement>())
                {
                    batch.Statements.Add(new SelectStatement
                    {
                        QueryExpression = Query(select.QueryExpression),
                        OrderByClause = OrderBy(select.QueryExpression.OrderByClause)
                    });
                }
                script.Batches.Add(batch);
            }
            return script;
        }

        private static QueryExpression Query(N.QueryExpression query)
        {
            switch (query)
            {
                case N.QuerySpecification spec:
                    UniqueRowFilter filter;
                    Enum.TryParse(spec.UniqueRowFilter.ToString(), out filter);
                    var result = new QuerySpecification
                    {
                        UniqueRowFilter = filter,
                        WhereClause = spec.WhereClause == null ? null : new WhereClause { SearchCondition = Expr(spec.WhereClause.SearchCondition) }
                    };
                    foreach (var element in spec.SelectElements)
                    {
                        result.SelectElements.Add(SelectElement(element));
                    }
                    foreach (var table in spec.FromClause?.TableReferences ?? new List<N.TableReference>())
                    {
                        result.FromClauses.Add(Table(table));
                    }
                    if (spec.GroupByClause != null)
                    {
                        result.GroupByClause = new GroupByClause();
                        foreach (var grouping in spec.GroupByClause.GroupingSpecifications.OfType<N.ExpressionGroupingSpecification>())
                        {
                            result.GroupByClause.GroupingSpecifications.Add(new ExpressionGroupingSpecification { Expression = Expr(grouping.Expression) });
                        }
                    }
                    return result;
                case N.BinaryQueryExpression binary:
                    return new BinaryQueryExpression
                    {
                        FirstQueryExpression = Query(binary.FirstQueryExpression),
                        SecondQueryExpression = Query(binary.SecondQueryExpression),
                        BinaryQueryExpressionType = (BinaryQueryExpressionType)Enum.Parse(typeof(BinaryQueryExpressionType), binary.BinaryQueryExpressionType.ToString()),
                        All = binary.All
                    };
                // Any other query form gives null in this stub, where the library's parser builds
                // a node for it.
                default:
                    return null;
            }
        }

        private static OrderByClause OrderBy(N.OrderByClause orderBy)
        {
            if (orderBy == null)
            {
                return null;
            }
            var result = new OrderByClause();
            foreach (var element in orderBy.OrderByElements)
            {
                SortOrder order;
                Enum.TryParse(element.SortOrder.ToString(), out order);
                result.OrderByElements.Add(new ExpressionWithSortOrder { Expression = Expr(element.Expression), SortOrder = order });
            }
            return result;
        }

        private static TSqlFragment SelectElement(N.SelectElement element)
        {
            switch (element)
            {
                case N.SelectScalarExpression scalar:
                    return new SelectColumn { Expression = Expr(scalar.Expression) };
                case N.SelectStarExpression star:
                    var column = new Column { ColumnType = ColumnType.Wildcard };
                    AddIdentifiers(column.Identifiers, star.Qualifier);
                    return new SelectColumn { Expression = column };
                default:
                    return null;
            }
        }

        private static TableSource Table(N.TableReference table)
        {
            switch (table)
            {
                case N.NamedTableReference named:
                    var name = new SchemaObjectName();
                    AddIdentifiers(name.Identifiers, named.SchemaObject);
                    return new SchemaObjectTableSource { SchemaObject = name, Alias = Identifier(named.Alias) };
                case N.QualifiedJoin join:
                    return new QualifiedJoin
                    {
                        FirstTableSource = Table(join.FirstTableReference),
                        SecondTableSource = Table(join.SecondTableReference),
                        SearchCondition = Expr(join.SearchCondition),
                        QualifiedJoinType = (QualifiedJoinType)Enum.Parse(typeof(QualifiedJoinType), join.QualifiedJoinType.ToString())
                    };
                case N.JoinParenthesisTableReference parenthesis:
                    return Table(parenthesis.Join);
                default:
                    // Any other table reference, such as a derived table in FROM, gives null in
                    // this stub; the library's parser builds a node for it.
                    return null;
            }
        }

        private static Expression Expr(N.TSqlFragment expression)
        {
            switch (expression)
            {
                case N.BooleanBinaryExpression binary:
                    return Binary(binary.FirstExpression, binary.SecondExpression, binary.BinaryExpressionType);
                case N.BooleanComparisonExpression comparison:
                    return Binary(comparison.FirstExpression, comparison.SecondExpression, comparison.ComparisonType);
                case N.BinaryExpression binary:
                    return Binary(binary.FirstExpression, binary.SecondExpression, binary.BinaryExpressionType);
                case N.BooleanParenthesisExpression parenthesis:
                    return new ParenthesisExpression { Expression = Expr(parenthesis.Expression) };
                case N.ParenthesisExpression parenthesis:
                    return new ParenthesisExpression { Expression = Expr(parenthesis.Expression) };
                case N.BooleanIsNullExpression isNull:
                    return new UnaryExpression { Expression = Expr(isNull.Expression), UnaryExpressionType = isNull.IsNot ? UnaryExpressionType.IsNotNull : UnaryExpressionType.IsNull };
                case N.BooleanNotExpression not:
                    return new UnaryExpression { Expression = Expr(not.Expression), UnaryExpressionType = UnaryExpressionType.Not };
                case N.UnaryExpression unary:
                    return new UnaryExpression { Expression = Expr(unary.Expression), UnaryExpressionType = (UnaryExpressionType)Enum.Parse(typeof(UnaryExpressionType), unary.UnaryExpressionType.ToString()) };
                case N.BooleanTernaryExpression ternary:
                    TernaryExpressionType ternaryType;
                    Enum.TryParse(ternary.TernaryExpressionType.ToString(), out ternaryType);
                    return new TernaryExpression { FirstExpression = Expr(ternary.FirstExpression), SecondExpression = Expr(ternary.SecondExpression), ThirdExpression = Expr(ternary.ThirdExpression), TernaryExpressionType = ternaryType };
                case N.InPredicate inPredicate:
                    return new InPredicate { Expression = Expr(inPredicate.Expression), Subquery = (Subquery)Expr(inPredicate.Subquery), NotDefined = inPredicate.NotDefined };
                case N.ScalarSubquery subquery:
                    return new Subquery { QueryExpression = Query(subquery.QueryExpression) };
                case N.FunctionCall call:
                    var function = new FunctionCall { FunctionName = Identifier(call.FunctionName) };
                    foreach (var parameter in call.Parameters)
                    {
                        function.Parameters.Add(Expr(parameter));
                    }
                    return function;
                case N.ColumnReferenceExpression reference:
                    ColumnType columnType;
                    Enum.TryParse(reference.ColumnType.ToString(), out columnType);
                    var column = new Column { ColumnType = columnType };
                    AddIdentifiers(column.Identifiers, reference.MultiPartIdentifier);
                    return column;
                case N.Literal literal:
                    return new Literal { Value = literal.Value, LiteralType = (LiteralType)Enum.Parse(typeof(LiteralType), literal.LiteralType.ToString()) };
                // Any other expression kind, such as CASE or a variable, gives null in this stub,
                // while the library's parser builds a node for each.
                default:
                    return null;
            }
        }

        /// <summary>
        /// AND/OR, comparisons and arithmetic are one class in the old API; their operator names
        /// match BinaryExpressionType's members. An operator it lacks leaves the node untranslated.
        /// </summary>
        private static Expression Binary(N.TSqlFragment first, N.TSqlFragment second, Enum operatorType)
        {
            BinaryExpressionType type;
            if (!Enum.TryParse(operatorType.ToString(), out type))
            {
                return null;
            }
            return new BinaryExpression { FirstExpression = Expr(first), SecondExpression = Expr(second), BinaryExpressionType = type };
        }

        private static void AddIdentifiers(IList<Identifier> to, N.MultiPartIdentifier from)
        {
            foreach (var identifier in from?.Identifiers ?? new List<N.Identifier>())
            {
                to.Add(Identifier(identifier));
            }
        }

        private static Identifier Identifier(N.Identifier identifier)
        {
            return identifier == null ? null : new Identifier { Value = identifier.Value };
        }
    }
}
