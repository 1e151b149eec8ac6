/*
 * Renders a T-SQL WHERE search condition as the text of a LINQ where clause. Convert starts a
 * fresh builder with " where " and walks the expression tree recursively. The walk appends text
 * for parentheses, columns, literals, comparisons, other binary expressions, IS [NOT] NULL, [NOT]
 * BETWEEN and [NOT] IN. Column and literal text comes from the shared Utils, and operator text
 * comes from OperatorMappings. Subqueries are converted by a new BuildLinqForSelectStatement that
 * uses the same TableSchemaHelper. Their errors are copied into the shared Errors before a
 * NotSupportedException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Schema.ScriptDom.Sql;

namespace SQLite2CELib
{
    class WhereClauseConverter
    {
        /// <summary>
        /// Replaced on every Convert call; the builder Convert returns is this same instance.
        /// </summary>
        private StringBuilder _whereClause;
        private TableSchemaHelper _schemaHelper;
        private Utils _utils;
        private Errors _errors;

        /// <summary>
        /// {0} is the converted subquery and {1} the column, so subquery q and column c.Id give
        /// (q).Contains(c.Id) == true.
        /// </summary>
        private string _linqInPredicateQuery = "({0}).Contains({1}) == true";
        private string _linqNotInPredicateQuery = "({0}).Contains({1}) == false";
        /// <summary>
        /// {0} is the tested value and {1} and {2} are the bounds, so x, 1 and 5 give x &gt;= 1
        /// &amp;&amp; x &lt;= 5; the NOT form wraps this in !( ).
        /// </summary>
        private string _linqBetweenQuery = "{0} >= {1} && {0} <= {2}";
        private string _linqNotBetweenQuery = "!({0} >= {1} && {0} <= {2})";
        /// <summary>
        /// object.Equals accepts operands of any type, so the null test does not depend on the
        /// column's type.
        /// </summary>
        private string _linqNotNullCondition = "object.Equals({0}, null) == false";
        private string _linqNullCondition = "object.Equals({0}, null) == true";

        public WhereClauseConverter(TableSchemaHelper schemaHelper, Utils utils, Errors errors)
        {
            _schemaHelper = schemaHelper;
            _utils = utils;
            _errors = errors;
        }

        /// <summary>
        /// Returns " where " followed by the converted condition. A top-level IN goes straight to
        /// GenerateLinqForInPredicate; anything else goes through ExtractWhereClause, and the
        /// column list collected there is discarded.
        /// </summary>
        public StringBuilder Convert(WhereClause whereClause)
        {
            _whereClause = new StringBuilder();

            _whereClause.Append(" where ");

            if (whereClause.SearchCondition is InPredicate)
            {
                _whereClause.Append(GenerateLinqForInPredicate(whereClause.SearchCondition as InPredicate));
            }
            else
            {
                var whereConditions = new List<KeyValuePair<string, PropertyDetails>>();
                ExtractWhereClause(whereClause.SearchCondition, ref _whereClause, ref whereConditions);
            }

            return _whereClause;
        }

        /// <summary>
        /// Appends the LINQ text for one expression node to whereClause and records the column
        /// details it meets in propertyInfoForColumns. Branches are tried in a fixed order. A node
        /// that matches none of them, such as a function call at this level, appends nothing and
        /// returns.
        /// </summary>
        private void ExtractWhereClause(Expression whereClauseExpression, ref StringBuilder whereClause, ref List<KeyValuePair<string, PropertyDetails>> propertyInfoForColumns)
        {
            BinaryExpression binaryExpression = null;
            ParenthesisExpression parenthesisExpression = null;
            Errors currentErrors;

            #region whereClauseExpression is ParenthesisExpression
            if (whereClauseExpression is ParenthesisExpression)
            {
                parenthesisExpression = whereClauseExpression as ParenthesisExpression;
                whereClause.Append("(");
                // The inner expression is written between the brackets, so the SQL grouping
                // carries over unchanged.
                ExtractWhereClause(parenthesisExpression.Expression, ref whereClause, ref propertyInfoForColumns);
                whereClause.Append(")");
            }
            #endregion

            #region whereClauseExpression is Column
            else if (whereClauseExpression is Column)
            {
                KeyValuePair<string, PropertyDetails> columnInfo;
                // Utils supplies the column text and also reports the column's class and property
                // details, which are added to the list.
                whereClause.Append(_utils.ExtractValFromColumn(whereClauseExpression as Column, out columnInfo, false));
                propertyInfoForColumns.Add(columnInfo);
            }
            #endregion

            #region whereClauseExpression is InPredicate
            else if (whereClauseExpression is InPredicate)
            {
                // A nested IN gets a leading space here, unlike the top-level IN in Convert.
                whereClause.Append(" " + GenerateLinqForInPredicate(whereClauseExpression as InPredicate));
            }
            #endregion

            #region whereClauseExpression is Literal
            else if (whereClauseExpression is Literal)
            {
                // The literal is rendered with no target type because no column is known at this
                // level, unlike comparison values further below.
                whereClause.Append(" " + _utils.ExtractValFromLiteral(whereClauseExpression as Literal, null));
            }
            #endregion

            else
            {
                #region whereClauseExpression is TernaryExpression

                // Ternary and unary nodes are written by their own handlers. Control then reaches
                // the BinaryExpression test, which returns for them.
                if (whereClauseExpression is TernaryExpression)
                {
                    ProcessTernaryExpression(whereClauseExpression as TernaryExpression, ref whereClause);
                }

                #endregion

                #region whereClauseExpression is UnaryExpression

                if (whereClauseExpression is UnaryExpression)
                {
                    ProcessUnaryExpression(whereClauseExpression as UnaryExpression, ref whereClause, ref propertyInfoForColumns);
                }

                #endregion

                #region whereClauseExpression is BinaryExpression
                if (whereClauseExpression is BinaryExpression)
                {
                    binaryExpression = whereClauseExpression as BinaryExpression;
                }
                else
                {
                    return;
                }
                #endregion

                // When Utils treats the node as a condition, the column side is written first,
                // then the mapped operator, then the value. Otherwise, both operands are walked
                // recursively with the mapped operator between them.
                if (_utils.IsExpressionCondition(binaryExpression))
                {
                    Expression columnExpression, valueExpression;
                    KeyValuePair<string, PropertyDetails> columnInfo;
                    // Utils splits the two operands into a column side and a value side.
                    _utils.EnsureLhsExpIsColumn(binaryExpression.FirstExpression,
                                                                    binaryExpression.SecondExpression, out columnExpression,
                                                                    out valueExpression);

                    whereClause.Append(_utils.ExtractValueFromExpression(columnExpression, out columnInfo, null, false));
                    propertyInfoForColumns.Add(columnInfo);

                    whereClause.Append("  ");
                    whereClause.Append(OperatorMappings.GetMapping(binaryExpression.BinaryExpressionType));
                    whereClause.Append("  ");

                    // The original SecondExpression is checked here, so a subquery on the right is
                    // converted by a nested builder and wrapped in brackets.
                    if (binaryExpression.SecondExpression is Subquery)
                    {
                        var buildLinqForSelectStatement = new BuildLinqForSelectStatement();
                        var generatedLinqInfo = buildLinqForSelectStatement.GenerateLinq(ExtractSelectStatementForSubQuery(binaryExpression.SecondExpression as Subquery), _schemaHelper, out currentErrors);

                        // Subquery errors are copied into the shared Errors before throwing, so
                        // the caller can report them.
                        if (generatedLinqInfo == null)
                        {
                            _errors.AddRange(currentErrors.ErrorMessages);
                            throw new NotSupportedException("Error converting sub query");
                        }
                        whereClause.Append("(" + generatedLinqInfo.Linq + ")");
                    }
                    else
                    {
                        // The column's property type is passed along so that the value side is
                        // rendered for that type; the value's own details are then added to the
                        // list as well.
                        var columnType = columnInfo.Value.TypeInfo;
                        whereClause.Append(_utils.ExtractValueFromExpression(valueExpression, out columnInfo, columnType, false));
                        whereClause.Append("  ");
                        propertyInfoForColumns.Add(columnInfo);
                    }
                }
                else
                {
                    // Recurses into both sides with the mapped operator between them, for example
                    // to join two comparisons.
                    ExtractWhereClause(binaryExpression.FirstExpression, ref whereClause, ref propertyInfoForColumns);

                    whereClause.Append(" " + OperatorMappings.GetMapping(binaryExpression.BinaryExpressionType) + " ");

                    ExtractWhereClause(binaryExpression.SecondExpression, ref whereClause, ref propertyInfoForColumns);
                }
            }
        }

        /// <summary>
        /// Renders the operand into its own builder, then places it in the null-test template, so
        /// IS NULL on c.Name gives object.Equals(c.Name, null) == true. Every other unary type
        /// throws NotSupportedException after the operand has already been rendered.
        /// </summary>
        private void ProcessUnaryExpression(UnaryExpression unaryExpression, ref StringBuilder whereClause, ref List<KeyValuePair<string, PropertyDetails>> propertyInfoForColumns)
        {
            var currentWhereClause = new StringBuilder();
            ExtractWhereClause(unaryExpression.Expression, ref currentWhereClause, ref propertyInfoForColumns);

            string conditionToUse;

            switch (unaryExpression.UnaryExpressionType)
            {
                case UnaryExpressionType.Positive:
                    throw new NotSupportedException("Used Unary Expression Type Is Not Supported Yet.");
                case UnaryExpressionType.Negative:
                    throw new NotSupportedException("Used Unary Expression Type Is Not Supported Yet.");
                case UnaryExpressionType.BitwiseNot:
                    throw new NotSupportedException("Used Unary Expression Type Is Not Supported Yet.");
                case UnaryExpressionType.Not:
                    throw new NotSupportedException("Used Unary Expression Type Is Not Supported Yet.");
                case UnaryExpressionType.IsNull:
                    conditionToUse = _linqNullCondition;
                    break;
                case UnaryExpressionType.IsNotNull:
                    conditionToUse = _linqNotNullCondition;
                    break;
                default:
                    throw new NotSupportedException("Used Unary Expression Type Is Not Supported Yet.");
            }

            whereClause.AppendFormat(conditionToUse, currentWhereClause);
        }

        /// <summary>
        /// Handles BETWEEN: the tested value and both bounds are rendered into separate builders
        /// and then combined, negated for NOT BETWEEN. A DATETIME(...) bound becomes DateTime.Parse
        /// of its first argument; any other function call leaves that bound empty.
        /// </summary>
        private void ProcessTernaryExpression(TernaryExpression ternaryExpression, ref StringBuilder whereClause)
        {
            // Column details found inside BETWEEN go into this local list and are not passed back
            // to the caller.
            var propInfo = new List<KeyValuePair<string, PropertyDetails>>();
            var rootExpression = new StringBuilder();
            ExtractWhereClause(ternaryExpression.FirstExpression, ref rootExpression, ref propInfo);

            var firstExpression = new StringBuilder();
            if (ternaryExpression.SecondExpression is FunctionCall)
            {
                /*
                Certainly only support for cases we need to handle right now
                need to check if this needs to be extended to additional cases
                */
                var functionCall = ternaryExpression.SecondExpression as FunctionCall;
                // Only the first argument of DATETIME is converted; any further arguments are
                // ignored.
                if (functionCall.FunctionName.Value.ToUpperInvariant() == "DATETIME")
                {
                    firstExpression.Append("DateTime.Parse(");
                    ExtractWhereClause(functionCall.Parameters[0], ref firstExpression, ref propInfo);
                    firstExpression.Append(")");
                }
            }
            else if (ternaryExpression.SecondExpression != null)
            {
                ExtractWhereClause(ternaryExpression.SecondExpression, ref firstExpression, ref propInfo);
            }

            var secondExpression = new StringBuilder();
            if (ternaryExpression.ThirdExpression is FunctionCall)
            {
                /*
                Certainly only support for cases we need to handle right now
                need to check if this needs to be extended to additional cases
                */
                var functionCall = ternaryExpression.ThirdExpression as FunctionCall;
                if (functionCall.FunctionName.Value.ToUpperInvariant() == "DATETIME")
                {
                    secondExpression.Append("DateTime.Parse(");
                    ExtractWhereClause(functionCall.Parameters[0], ref secondExpression, ref propInfo);
                    secondExpression.Append(")");
                }
            }
            else if (ternaryExpression.ThirdExpression != null)
            {
                ExtractWhereClause(ternaryExpression.ThirdExpression, ref secondExpression, ref propInfo);
            }

            // rootExpression fills both {0} slots, so the tested value is written out twice in the
            // result.
            whereClause.AppendFormat(ternaryExpression.TernaryExpressionType == TernaryExpressionType.NotBetween ? _linqNotBetweenQuery : _linqBetweenQuery,
                rootExpression, firstExpression, secondExpression);
        }

        /// <summary>
        /// Converts the IN subquery with a nested builder and strips its anonymous-type projection
        /// so that it yields bare values. Contains is then applied with the left-hand column.
        /// </summary>
        private string GenerateLinqForInPredicate(InPredicate inPredicate)
        {
            Errors currentErrors;
            var selectStatement = ExtractSelectStatementFromInPredicate(inPredicate);
            var buildLinqForSelectStatement = new BuildLinqForSelectStatement();
            var generatedLinqInfo = buildLinqForSelectStatement.GenerateLinq(selectStatement, _schemaHelper, out currentErrors);

            if (generatedLinqInfo == null)
            {
                _errors.AddRange(currentErrors.ErrorMessages);
                throw new NotSupportedException("Error converting sub query");
            }

            var linqForSelect = RemoveAnonymousTypeWrapperFromSelect(generatedLinqInfo.Linq);

            KeyValuePair<string, PropertyDetails> columnInfo;
            var columnExpression = _utils.ExtractValFromColumn(inPredicate.Expression as Column, out columnInfo, false);

            // NotDefined is true for NOT IN, so it is negated to pick the Contains == true
            // template for a plain IN.
            return GetLinqClauseForIn(linqForSelect, columnExpression, !inPredicate.NotDefined);
        }

        /// <summary>
        /// Wraps the subquery's query expression in a standalone SelectStatement, so it can be
        /// converted in the same way as a top-level view query.
        /// </summary>
        private SelectStatement ExtractSelectStatementFromInPredicate(InPredicate inPredicate)
        {
            return new SelectStatement
            {
                QueryExpression = inPredicate.Subquery.QueryExpression
            };
        }

        /// <summary>
        /// Does the same wrapping for a subquery used as a comparison value.
        /// </summary>
        private SelectStatement ExtractSelectStatementForSubQuery(Subquery subQuery)
        {
            return new SelectStatement
            {
                QueryExpression = subQuery.QueryExpression
            };
        }

        private string GetLinqClauseForIn(string subQuery, string column, bool forIn)
        {
            return forIn ? string.Format(CultureInfo.InvariantCulture, _linqInPredicateQuery, subQuery, column) : string.Format(CultureInfo.InvariantCulture, _linqNotInPredicateQuery, subQuery, column);
        }

        /// <summary>
        /// Turns " select new { Id = c.Id }" into " select c.Id }" and then removes the last
        /// closing brace, leaving " select c.Id ".
        /// </summary>
        private string RemoveAnonymousTypeWrapperFromSelect(StringBuilder linqQuery)
        {
            var linqStr = linqQuery.ToString();

            // Without Singleline, .* stops at a line end, and the greedy match runs to the last "
            // =" on the line. With several members, only the text after the last member's " ="
            // remains.
            Regex regex = new Regex(@"\sselect*\snew*\s{*\s*.*\s=", RegexOptions.Multiline);
            linqStr = regex.Replace(linqStr, " select");

            var lastIndex = linqStr.LastIndexOf("}", StringComparison.Ordinal);
            return linqStr.Remove(lastIndex, 1);
        }
    }
}
