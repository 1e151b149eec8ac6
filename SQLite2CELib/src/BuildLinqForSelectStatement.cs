/*
 * Turns a parsed SELECT statement into LINQ query-expression text, plus a map from output property
 * names to type details. A simple select goes through ProcessQuerySpecs, which runs the from,
 * where, group by, order by and select converters and stores each result in a clause field.
 * GenerateLinqQuery then joins those fields in that order. A compound select recurses through
 * ProcessBinaryQuerySpecs, which brackets each operand and joins them with a set method such as
 * Union, and the outer ORDER BY becomes OrderBy/ThenBy calls. The converters share the table list,
 * the left-join map and the field map by reference, and all report problems into one Errors
 * instance.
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
    /// <summary>
    /// Class that converts a parsed select statement into a linq query.
    /// </summary>
    public class BuildLinqForSelectStatement
    {
        /// <summary>
        /// Maps an entity name to the name it gets when left-joined. The from converter fills it,
        /// and it is read through the Utils instance, which holds this same dictionary.
        /// </summary>
        Dictionary<string, string> _entityNameAndLeftJoinedEntityName;
        /// <summary>
        /// Maps each output property name to its type details and is filled by the select
        /// converter. For a compound select it ends up holding the first operand's names.
        /// </summary>
        Dictionary<string, PropertyDetails> _fieldNameAndTypeInfo;
        #region Clause with code output

        /// <summary>
        /// Clause text for the simple select being processed. ProcessQuerySpecs overwrites these
        /// for each operand before GenerateLinqQuery reads them.
        /// </summary>
        StringBuilder _orderByClause;
        StringBuilder _whereClause;
        StringBuilder _fromClause;
        StringBuilder _groupByClause;
        StringBuilder _selectClause;
        StringBuilder _uniqueRowFilterClause;
        /// <summary>
        /// Tables seen by the from converter. It is passed by reference so converters can add to
        /// it, and it is cleared between the operands of a compound query.
        /// </summary>
        List<string> _tablesInQuery;
        TableSchemaHelper _schemaHelper;
        Utils _utils;
        /// <summary>
        /// The single error sink handed out through GenerateLinq's out parameter; the where
        /// converter also writes into it.
        /// </summary>
        Errors _errors;

        #endregion

        #region Templates

        /// <summary>
        /// The query-syntax templates take a column and "ascending" or "descending". The lambda
        /// templates below are method-syntax calls, with p as the row, appended to a bracketed
        /// compound query.
        /// </summary>
        private const string _linqQueryOrderClause = "orderby {0} {1}";
        private const string _linqQueryThenOrderClause = ", {0} {1}";
        private const string _linqQueryOrderByAscLambda = ".OrderBy(p => p.{0})";
        private const string _linqQueryOrderByDescLambda = ".OrderByDescending(p => p.{0})";
        private const string _linqQueryThenByAscLambda = ".ThenBy(p => p.{0})";
        private const string _linqQueryThenByDescLambda = ".ThenByDescending(p => p.{0})";

        #endregion

        public BuildLinqForSelectStatement()
        {
            _entityNameAndLeftJoinedEntityName = new Dictionary<string, string>();
            _fieldNameAndTypeInfo = new Dictionary<string, PropertyDetails>();
            _tablesInQuery = new List<string>();
            _errors = new Errors();
        }

        /// <summary>
        /// errors is assigned before any work, so it is set on every path. On a
        /// NotSupportedException its message is added; on any other exception a fixed message is
        /// added; either way the method returns null. If the query expression is neither kind, the
        /// result carries null LINQ text. Lists and dictionaries filled during a call are not reset
        /// at its start.
        /// </summary>
        public GeneratedLinqInfo GenerateLinq(SelectStatement selectStatementDom, TableSchemaHelper tableSchemaHelper, out Errors errors)
        {
            StringBuilder linq = null;
            errors = _errors;
            try
            {
                _schemaHelper = tableSchemaHelper;
                // Utils gets the same list and dictionary instances that the converters fill, so
                // its lookups see tables added during conversion.
                _utils = new Utils(_schemaHelper, _tablesInQuery, _entityNameAndLeftJoinedEntityName);
                // select queries can be either a QuerySpec which has the from, where etc. clauses or
                // the select .. may have a union, except or intersect operator to combine results of
                // two select queries.
                if (selectStatementDom.QueryExpression is QuerySpecification)
                {
                    QuerySpecification querySpecs = selectStatementDom.QueryExpression as QuerySpecification;
                    linq = ProcessQuerySpecs(querySpecs, selectStatementDom.OrderByClause);
                }
                if (selectStatementDom.QueryExpression is BinaryQueryExpression)
                {
                    // Starts empty so that the first simple select processed fills it with its
                    // property names; later operands are renamed to match.
                    Dictionary<string, PropertyDetails> firstQueryFieldNameAndTypeInfo = new Dictionary<string, PropertyDetails>();
                    linq = ProcessBinaryQuerySpecs((BinaryQueryExpression)selectStatementDom.QueryExpression, ref firstQueryFieldNameAndTypeInfo);

                    // The first operand's names describe the whole compound result, so they become
                    // the field map that is returned.
                    _fieldNameAndTypeInfo = firstQueryFieldNameAndTypeInfo;
                    // ORDER BY on a compound statement sorts the combined result, so it is applied
                    // only after all operands are joined.
                    ProcessOrderByClauseForBinarySelect(selectStatementDom.OrderByClause, ref linq);
                }

                return new GeneratedLinqInfo(linq, _fieldNameAndTypeInfo);
            }
            catch (NotSupportedException notSupported)
            {
                _errors.Add(notSupported.Message);
                return null;
            }
            catch (Exception)
            {
                _errors.Add("Error occured while converting the input SQL Query.");
                return null;
            }
        }

        /// <summary>
        /// Only DISTINCT produces a suffix. ALL gives an empty builder, which GenerateLinqQuery
        /// still treats as set, so the query is bracketed with nothing after it.
        /// </summary>
        private StringBuilder ProcessUniqueRowFilter(UniqueRowFilter uniqueRowFilter)
        {
            if (uniqueRowFilter == UniqueRowFilter.Distinct)
            {
                return new StringBuilder(".Distinct()");
            }

            return new StringBuilder();
        }

        /// <summary>
        /// A compound query is wrapped in brackets and sorted with an OrderBy call appended after it,
        /// and a ThenBy for each further column. Only plain column references are accepted, and the
        /// column's own name, its last identifier part, is used.
        /// </summary>
        private void ProcessOrderByClauseForBinarySelect(OrderByClause orderByClause, ref StringBuilder linqQuery)
        {
            if (orderByClause == null
                || orderByClause.OrderByElements == null
                || orderByClause.OrderByElements.Count == 0)
            {
                return;
            }
            WrapQueryInsideBracket(ref linqQuery);
            foreach (ExpressionWithSortOrder orderElement in orderByClause.OrderByElements)
            {
                Column column = orderElement.Expression as Column;
                if (column == null)
                {
                    throw new NotSupportedException("Order by clause has some unsupported tsql syntax.");
                }
                // Only the last identifier part is kept, so T.Name sorts by p.Name.
                string columnName = column.Identifiers[column.Identifiers.Count - 1].Value;
                // A reference comparison with the first element picks OrderBy for it and ThenBy
                // for the rest. Example: ORDER BY x DESC, y gives (query).OrderByDescending(p =>
                // p.x).ThenBy(p => p.y).
                bool isFirstColumn = orderElement == orderByClause.OrderByElements[0];
                if (orderElement.SortOrder == SortOrder.Descending)
                {
                    linqQuery.AppendFormat(isFirstColumn ? _linqQueryOrderByDescLambda : _linqQueryThenByDescLambda, columnName);
                    continue;
                }
                linqQuery.AppendFormat(isFirstColumn ? _linqQueryOrderByAscLambda : _linqQueryThenByAscLambda, columnName);
            }
        }

        /// <summary>
        /// Returns "(first).Op", a newline, then "(second)", where the bracketed second operand
        /// acts as the method argument, as in (q1).Union then (q2). Operands that are themselves
        /// compound recurse with the same mapping dictionary, so a nested chain shares one set of
        /// names. The mapping is filled by whichever simple select is processed first, and every
        /// later select is renamed to those names.
        /// </summary>
        private StringBuilder ProcessBinaryQuerySpecs(BinaryQueryExpression binaryQueryExpression, ref Dictionary<string, PropertyDetails> firstQueryPropNameAndDetailsMappings)
        {
            StringBuilder linq = new StringBuilder();
            StringBuilder first = null;
            StringBuilder second = null;

            if (binaryQueryExpression.FirstQueryExpression is QuerySpecification)
            {
                first = ProcessQuerySpecs(binaryQueryExpression.FirstQueryExpression as QuerySpecification);
                // An empty mapping means this is the first simple select overall, so its names are
                // copied and its text is kept as is.
                if (firstQueryPropNameAndDetailsMappings.Count == 0)
                {
                    foreach (var fieldInfo in _fieldNameAndTypeInfo)
                    {
                        firstQueryPropNameAndDetailsMappings.Add(fieldInfo.Key, fieldInfo.Value);
                    }
                }
                else
                {
                    first = ChangePropertyNameForAnonymousTypeInSelect(first, _fieldNameAndTypeInfo,
                                                                       firstQueryPropNameAndDetailsMappings);
                }
                // Cleared so that the next operand's select converter starts from an empty field
                // map.
                _fieldNameAndTypeInfo.Clear();
            }
            else if (binaryQueryExpression.FirstQueryExpression is BinaryQueryExpression)
            {
                first = ProcessBinaryQuerySpecs((BinaryQueryExpression)binaryQueryExpression.FirstQueryExpression, ref firstQueryPropNameAndDetailsMappings);
            }

            // Now parse the second Query expression
            _tablesInQuery.Clear();
            _entityNameAndLeftJoinedEntityName.Clear();
            // Clearing the table list and left-join renames keeps the second select from seeing
            // tables of the first.
            if (binaryQueryExpression.SecondQueryExpression is QuerySpecification)
            {
                second = ProcessQuerySpecs(binaryQueryExpression.SecondQueryExpression as QuerySpecification);
                if (firstQueryPropNameAndDetailsMappings.Count == 0)
                {
                    foreach (var fieldInfo in _fieldNameAndTypeInfo)
                    {
                        firstQueryPropNameAndDetailsMappings.Add(fieldInfo.Key, fieldInfo.Value);
                    }
                }
                else
                {
                    second = ChangePropertyNameForAnonymousTypeInSelect(second, _fieldNameAndTypeInfo,
                                                                       firstQueryPropNameAndDetailsMappings);
                }
                _fieldNameAndTypeInfo.Clear();
            }
            else if (binaryQueryExpression.SecondQueryExpression is BinaryQueryExpression)
            {
                second = ProcessBinaryQuerySpecs((BinaryQueryExpression)binaryQueryExpression.SecondQueryExpression, ref firstQueryPropNameAndDetailsMappings);
            }

            WrapQueryInsideBracket(ref first);

            WrapQueryInsideBracket(ref second);

            linq.Append(first);
            linq.Append(".");
            // UNION ALL maps to Concat; an operator with no mapping yields an empty method name
            // after the dot.
            linq.Append(OperatorMappings.GetCompoundExpressionMapping(binaryQueryExpression.BinaryQueryExpressionType,
                                                                      binaryQueryExpression.All));
            linq.Append(Environment.NewLine);
            linq.Append(second);
            return linq;
        }

        /// <summary>
        /// This would process the individual SELECT statements that form a part of 
        /// a select statements that has UNION/INTERSECT/EXCEPT operators.
        /// </summary>
        private StringBuilder ProcessQuerySpecs(QuerySpecification querySpecs, OrderByClause orderByClause = null)
        {
            // Clause builders are fields, cleared here so a where, group by or distinct from an
            // earlier select in a compound query does not carry into later ones.
            _whereClause = _groupByClause = _uniqueRowFilterClause = null;
            WhereClauseConverter whereClauseConverter;
            SelectClauseConverter selectClauseConverter;
            FromClauseConverter fromClauseConverter;
            GroupByConverter groupByConverter;
            // Stays null unless a GROUP BY is present, and the select converter then receives
            // null.
            Dictionary<string, List<PropertyDetails>> entitiesWithAmbiguousProps = null;
            fromClauseConverter = new FromClauseConverter(_schemaHelper, _utils);
            // Hands the from converter's alias map to Utils before the from clause is converted,
            // so that alias lookups made later share that map.
            _utils.TableAliasAndTableName = fromClauseConverter.TableAliasAndTableName;
            _fromClause = fromClauseConverter.Convert(querySpecs.FromClauses, ref _tablesInQuery, ref _entityNameAndLeftJoinedEntityName);
            if (querySpecs.WhereClause != null)
            {
                whereClauseConverter = new WhereClauseConverter(_schemaHelper, _utils, _errors);
                _whereClause = whereClauseConverter.Convert(querySpecs.WhereClause);
                // The newline separates the where text from the clause that follows it.
                _whereClause.Append(Environment.NewLine);
            }

            if (querySpecs.GroupByClause != null)
            {
                groupByConverter = new GroupByConverter(_utils);
                _groupByClause = groupByConverter.Convert(querySpecs.GroupByClause, ref _tablesInQuery, out entitiesWithAmbiguousProps);
            }

            // Reset every time, so the operands of a compound query, which get no order by,
            // produce no ordering of their own.
            _orderByClause = new StringBuilder();
            if (orderByClause != null)
            {
                ExtractOrderByClause(orderByClause, _utils, ref _orderByClause);
            }

            if (querySpecs.SelectElements != null)
            {
                selectClauseConverter = new SelectClauseConverter(_schemaHelper, _utils);
                // Select elements need to be processed after all other operators are processed.
                _selectClause = selectClauseConverter.Convert(querySpecs.SelectElements, (_groupByClause != null),
                    entitiesWithAmbiguousProps, _tablesInQuery, ref _fieldNameAndTypeInfo);
            }
            if (querySpecs.UniqueRowFilter != UniqueRowFilter.NotSpecified)
            {
                _uniqueRowFilterClause = ProcessUniqueRowFilter(querySpecs.UniqueRowFilter);
            }
            // Joins the clause fields just set.
            return this.GenerateLinqQuery();
        }

        /// <summary>
        /// Renames the properties in one operand's "select new" to the first operand's names,
        /// pairing the two maps by position: the nth key of currentPropertyNames becomes the nth
        /// key of newNamesToBeReplaced. Example: current {b, c} and new {a, d} rewrite "b =" to "a
        /// =", then "c =" to "d =". Because .* is greedy, at most one occurrence per line, the last
        /// one, is replaced. Each rename runs on the text left by the one before.
        /// </summary>
        private StringBuilder ChangePropertyNameForAnonymousTypeInSelect(StringBuilder inputLinqQuery, Dictionary<string, PropertyDetails> currentPropertyNames, Dictionary<string, PropertyDetails> newNamesToBeReplaced)
        {
            int currentCount = 0;
            string inputLinq = inputLinqQuery.ToString();
            // Matches the whole property name followed by " =" inside "select new {"; the name is
            // inserted unescaped, so names with regex characters would change the pattern.
            string pattern = @"(\sselect*\snew*\s{{\s*.*)\b({0})(\s=)";

            foreach (KeyValuePair<string, PropertyDetails> currentPropName in currentPropertyNames)
            {
                string searchPattern = string.Format(CultureInfo.InvariantCulture, pattern, currentPropName.Key);
                var newNameToBeSwapped = newNamesToBeReplaced.ElementAt(currentCount++);
                // The replacement keeps group 1 and the " =" and puts spaces around the new name,
                // so "{ b = x" becomes "{  a  = x".
                inputLinq = Regex.Replace(inputLinq, searchPattern, "$1 " + newNameToBeSwapped.Key + " $3");
            }

            return new StringBuilder(inputLinq);
        }

        /// <summary>
        /// Appends query-syntax ordering for a simple select, turning each expression into text
        /// with Utils. ORDER BY a, b DESC gives "orderby a ascending, b descending" followed by a
        /// newline.
        /// </summary>
        private void ExtractOrderByClause(OrderByClause orderByClause, Utils utils, ref StringBuilder linqOrderByClause)
        {
            string column;
            string orderType;
            IList<ExpressionWithSortOrder> orderList = orderByClause.OrderByElements;
            KeyValuePair<string, PropertyDetails> fieldInfo;
            foreach (ExpressionWithSortOrder orderExpression in orderList)
            {
                column = utils.ExtractValueFromExpression(orderExpression.Expression, out fieldInfo, null, false).ToString();
                orderType = OperatorMappings.GetMapping(orderExpression.SortOrder);
                // Further columns are further keys of one orderby, so the first stays the primary sort.
                linqOrderByClause.AppendFormat(orderExpression == orderList[0] ? _linqQueryOrderClause : _linqQueryThenOrderClause, column, orderType);
            }
            linqOrderByClause.Append(Environment.NewLine);
        }

        /// <summary>
        /// Concatenates the from, where, group by, order by and select text in that order, and null
        /// clauses add nothing. With a row filter the whole query is bracketed before the suffix,
        /// giving (from ... select ...).Distinct().
        /// </summary>
        private StringBuilder GenerateLinqQuery()
        {
            StringBuilder linqQuery = new StringBuilder();
            linqQuery.Append(_fromClause != null ? _fromClause.ToString() : string.Empty);
            linqQuery.Append(_whereClause != null ? _whereClause.ToString() : string.Empty);
            linqQuery.Append(_groupByClause != null ? _groupByClause.ToString() : string.Empty);
            linqQuery.Append(_orderByClause != null ? _orderByClause.ToString() : string.Empty);
            linqQuery.Append(_selectClause != null ? _selectClause.ToString() : string.Empty);
            if (_uniqueRowFilterClause != null)
            {
                linqQuery.Insert(0, "(");
                linqQuery.Insert(linqQuery.Length, ")");
                linqQuery.Append(_uniqueRowFilterClause);
            }

            return linqQuery;
        }

        /// <summary>
        /// Inserting at Length is the same as appending. The builder is changed in place, and the
        /// ref is never reassigned.
        /// </summary>
        private void WrapQueryInsideBracket(ref StringBuilder query)
        {
            query.Insert(0, "(");
            query.Insert(query.Length, ")");
        }
    }
}
