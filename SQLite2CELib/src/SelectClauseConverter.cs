/*
 * Builds the LINQ projection "select new { ... }" for a parsed SQL select list and records each
 * projected member's name and type in the caller's dictionary. The instance keeps a reference to
 * that dictionary and fills it through Add. Without GROUP BY, plain columns and table wildcards
 * map to "each"-prefixed range variables. With GROUP BY, the grouping keys from GroupByConverter
 * come first as grouping.Key members, followed by aggregates over "grouping". Binary,
 * parenthesised and literal items become generated computedColumnN and literalColumnN members,
 * with column text and types from Utils, table types from TableSchemaHelper and operator names
 * from OperatorMappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Schema.ScriptDom.Sql;
using System.Globalization;


namespace SQLite2CELib
{
    class SelectClauseConverter
    {
        #region Fields

        private StringBuilder _selectClause;
        private TableSchemaHelper _schemaHelper;
        private Utils _utils;
        /// <summary>
        /// This is the same dictionary object the caller passes in, so every member added here is
        /// visible to the caller. A name that is already present makes Add throw.
        /// </summary>
        private Dictionary<string, PropertyDetails> _fieldNameAndTypeInfo;
        /// <summary>
        /// The counters are never reset, so a second Convert on the same instance continues the
        /// numbering, for example computedColumn2 after two earlier computed columns. The computed
        /// counter also numbers COUNT and aggregate members.
        /// </summary>
        private int _computedColumnCount;
        private int _literalColumnCount;


        private string _linqSelectClause = "select new {{{0}}}";
        /// <summary>
        /// For table Orders this emits "Orders = eachOrders,".
        /// </summary>
        private string _linqSelectClauseColumn = "{0} = each{0},";
        private string _linqComputedColumn = "computedColumn{0} = {1},";
        private string _linqLiteralColumn = "literalColumn{0} = {1},";
        /// <summary>
        /// COUNT ignores its argument and counts the elements of each group.
        /// </summary>
        private string _linqGroupingClauseForCountFunc = " {0} = grouping.Count() ";
        /// <summary>
        /// {0} is the member name, {1} the LINQ method name from OperatorMappings, and {2} the
        /// lambda body, in which column references have been rewritten to go through p.
        /// </summary>
        private string _linqAggregateFunctionClause = "{0} = grouping.{1}(p => {2})";
        #endregion


        #region Constructors

        public SelectClauseConverter(TableSchemaHelper schemaHelper, Utils utils)
        {
            _schemaHelper = schemaHelper;
            _utils = utils;
        }

        #endregion

        #region Public Method

        public StringBuilder Convert(IList<TSqlFragment> selectClauseFragments,
                                     bool hasGroupByClause,
                                     Dictionary<string, List<PropertyDetails>> groupingFieldsSpecs,
                                     List<string> tablesInQuery,
                                     ref Dictionary<string, PropertyDetails> fieldNameAndTypeInfo)
        {
            _fieldNameAndTypeInfo = fieldNameAndTypeInfo;
            _selectClause = new StringBuilder();
            
            SelectColumn selectColumn;

            var linqExpForColumnsInSelect = new StringBuilder();

            if(hasGroupByClause) 
            {
                AppendGroupingFieldSpecsToSelectClause(groupingFieldsSpecs, ref linqExpForColumnsInSelect);
            }

            StringBuilder linqExpForCompColumn;
            FunctionCall functionCall;
            Column column;

           
            foreach (TSqlFragment eachSelectClauseFragment in selectClauseFragments)
            {
                if (!(eachSelectClauseFragment is SelectColumn)) continue;
                
                selectColumn = eachSelectClauseFragment as SelectColumn;

                // With GROUP BY, a bare column matches no branch and is skipped, appearing only
                // through the grouping keys. Without GROUP BY, only regular and wildcard column
                // types produce output.
                if(selectColumn.Expression is Column && !hasGroupByClause)
                {
                    column = selectColumn.Expression as Column;
                    switch (column.ColumnType)
                    {
                        case ColumnType.Regular: ProcessRegularColumn(column,ref linqExpForColumnsInSelect);
                                                 break;
                        case ColumnType.Wildcard: ProcessWildCardColumn(column, tablesInQuery, ref linqExpForColumnsInSelect);
                                                  break;
                    }
                }// end of outer if

                else if (selectColumn.Expression is FunctionCall && !hasGroupByClause)
                {
                    throw new NotSupportedException("Tool currently does not support queries having agg functions in select clause without group by clause.");
                }

                else if (selectColumn.Expression is FunctionCall && hasGroupByClause)
                {
                    functionCall = selectColumn.Expression as FunctionCall;
                    linqExpForColumnsInSelect.Append(ExtractSelectClauseFromFuncCall(functionCall));
                    linqExpForColumnsInSelect.Append(",");
                }
                else if ((selectColumn.Expression is BinaryExpression) || (selectColumn.Expression is ParenthesisExpression))//belongs to computed or aliased column
                {
                    linqExpForCompColumn = new StringBuilder();
                    var matchingClassNameAndTypeInfoList = new List<KeyValuePair<string, PropertyDetails>>();
                    // Decimal operands are cast to double. The member takes the type recorded for
                    // the first operand whose key is not blank.
                    ExtractSelectExpression(selectColumn.Expression, ref linqExpForCompColumn, ref matchingClassNameAndTypeInfoList, true);

                    var firstItem = GetFirstValidItem(matchingClassNameAndTypeInfoList);

                    linqExpForColumnsInSelect.AppendFormat(_linqComputedColumn, _computedColumnCount, linqExpForCompColumn);
                    // The name is computedColumn plus the counter, for example computedColumn0 for
                    // the first such column.
                    _fieldNameAndTypeInfo.Add("computedColumn" + _computedColumnCount.ToString(CultureInfo.InvariantCulture), firstItem.Value);
                    _computedColumnCount++;
                }
                else if(selectColumn.Expression is Literal)
                {
                   var literalVal = _utils.ExtractValFromLiteral(selectColumn.Expression as Literal,null);

                    linqExpForColumnsInSelect.AppendFormat(_linqLiteralColumn, _literalColumnCount, literalVal);
                    // Literal members are recorded with type object whatever the literal's value.
                    _fieldNameAndTypeInfo.Add("literalColumn" + _literalColumnCount.ToString(CultureInfo.InvariantCulture), new PropertyDetails() {TypeInfo = typeof(object)});
                    _literalColumnCount++;
                }
            }// end of foreach

            // Every branch leaves a trailing comma, which is removed here. If no item produced
            // output, the builder is empty and Remove throws.
            linqExpForColumnsInSelect.Remove(linqExpForColumnsInSelect.Length - 1,1);

            _selectClause.AppendFormat(_linqSelectClause, linqExpForColumnsInSelect);

            return _selectClause;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Recursive. Parentheses pass the cast flag through, but binary operands always get true,
        /// so the flag only governs a column standing alone. For example, an aggregate over a lone
        /// decimal column stays uncast, while the same column inside a sum gains "(double)". A
        /// literal is appended after a space, and other expression kinds add nothing.
        /// </summary>
        private void ExtractSelectExpression(Expression selectClauseExpression, ref StringBuilder selectClause, 
            ref List<KeyValuePair<string, PropertyDetails>> matchingClassNameAndTypeInfoList, bool appendDoubleCastToColumn)
        {
            BinaryExpression binaryExpression = null;
            ParenthesisExpression parenthesisExpression = null;

            if (selectClauseExpression is ParenthesisExpression) 
            {
                parenthesisExpression = selectClauseExpression as ParenthesisExpression;
                selectClause.Append("(");
                ExtractSelectExpression(parenthesisExpression.Expression, ref selectClause, ref matchingClassNameAndTypeInfoList, appendDoubleCastToColumn);                
                selectClause.Append(")");                
            }

            else if (selectClauseExpression is Column)
            {
                KeyValuePair<string, PropertyDetails> fieldNameAndTypeInfo;
                var colStr = _utils.ExtractValFromColumn(selectClauseExpression as Column, out fieldNameAndTypeInfo, false);

                if (appendDoubleCastToColumn && IsDecimal(fieldNameAndTypeInfo.Value.TypeInfo))
                {
                    selectClause.Append("(double)" + colStr);
                    // The recorded type becomes double to match the cast text, while the column's
                    // key and name are kept.
                    matchingClassNameAndTypeInfoList.Add(new KeyValuePair<string, PropertyDetails>(fieldNameAndTypeInfo.Key, new PropertyDetails { Name = fieldNameAndTypeInfo.Value.Name, TypeInfo= typeof(double)}));
                }
                else
                {
                    selectClause.Append(colStr);
                    matchingClassNameAndTypeInfoList.Add(fieldNameAndTypeInfo);
                }
            }

            else if (selectClauseExpression is BinaryExpression)
            {
                binaryExpression = selectClauseExpression as BinaryExpression;

                ExtractSelectExpression(binaryExpression.FirstExpression, ref selectClause, ref matchingClassNameAndTypeInfoList, true);

                // OperatorMappings supplies the operator text placed between the two operand
                // texts.
                selectClause.Append(" " + OperatorMappings.GetMapping(binaryExpression.BinaryExpressionType) + " ");

                ExtractSelectExpression(binaryExpression.SecondExpression, ref selectClause, ref matchingClassNameAndTypeInfoList, true);
            }

            if (selectClauseExpression is Literal)
            {
                selectClause.Append(" " + _utils.ExtractValFromLiteral(selectClauseExpression as Literal, null));
            }
        }

        private void ProcessWildCardColumn(Column column, List<string> tablesInQuery, ref StringBuilder linqExpForColumnsInSelect)
        {
            Type typeInfo;
            var tablesToFocus = new List<string>();
            // A single identifier names the one table to project; otherwise every table in the
            // query is projected.
            if (column.Identifiers.Count == 1)
            {
                tablesToFocus.Add(column.Identifiers[0].Value);
            }
            else
            {
                tablesToFocus.AddRange(tablesInQuery);
            }


            foreach (string eachTableName in tablesToFocus)
            {
                typeInfo = _schemaHelper.GetTypeInfoByName(eachTableName);

                linqExpForColumnsInSelect.AppendFormat(_linqSelectClauseColumn, eachTableName);
                // The table name is the dictionary key, so projecting the same table twice makes
                // Add throw.
                _fieldNameAndTypeInfo.Add(eachTableName, new PropertyDetails { Name = typeInfo.Name, TypeInfo = typeInfo });
            }
        }

        private void ProcessRegularColumn(Column regularColumn,ref StringBuilder linqExpForColumnInSelect)
        {
            KeyValuePair<string, PropertyDetails> matchingClassNameAndTypeInfo;
            var linqExp = _utils.ExtractValFromColumn(regularColumn, out matchingClassNameAndTypeInfo, false);
            // When the property name is already taken, the key from Utils is prefixed to it. If
            // two classes both expose Id, the first becomes Id and the second becomes that key
            // followed by Id.
            var aliasOrComputedColumnName = _fieldNameAndTypeInfo.ContainsKey(matchingClassNameAndTypeInfo.Value.Name) ? matchingClassNameAndTypeInfo.Key + matchingClassNameAndTypeInfo.Value.Name : matchingClassNameAndTypeInfo.Value.Name;
            linqExpForColumnInSelect.Append("  " + aliasOrComputedColumnName + " = " + linqExp);
            linqExpForColumnInSelect.Append(",");

            _fieldNameAndTypeInfo.Add(aliasOrComputedColumnName, matchingClassNameAndTypeInfo.Value);
        }

        private string ExtractSelectClauseFromFuncCall(FunctionCall functionCallExpression)
        {
            string linqExp, keyInTypeInfo;
            var funcParamExpressionAsString = new StringBuilder();
            var columnsInQuery = new List<KeyValuePair<string, PropertyDetails>>();

            // COUNT is matched case-insensitively and handled before any parameter is read, and
            // its member is typed int. Postfix ++ uses the current value, so with the counter at 2
            // the member is Count_ComputedColumn2 and the counter becomes 3.
            if (functionCallExpression.FunctionName.Value.ToUpper(CultureInfo.InvariantCulture) == "COUNT")
            {
                keyInTypeInfo = "Count_ComputedColumn" + _computedColumnCount++;
                _fieldNameAndTypeInfo.Add(keyInTypeInfo, new PropertyDetails{TypeInfo = typeof(int)});
                return string.Format(CultureInfo.InvariantCulture, _linqGroupingClauseForCountFunc, keyInTypeInfo);
            }

            // Only the first parameter is converted, and with the cast flag off, so a lone decimal
            // column keeps its own type.
            ExtractSelectExpression(functionCallExpression.Parameters[0], ref funcParamExpressionAsString, ref columnsInQuery, false);

            var linqExpForLambdaExpInAggFunc = AppendLambdaExpressionVarToColumns(funcParamExpressionAsString, columnsInQuery);

            linqExp = OperatorMappings.GetAggregateFunctionMapping(functionCallExpression.FunctionName.Value);
            keyInTypeInfo = linqExp + "_ComputedColumn" + _computedColumnCount++;
            // The member's type is that of the first column found. A parameter with no column
            // leaves the list empty, and the index throws.
            _fieldNameAndTypeInfo.Add(keyInTypeInfo, columnsInQuery[0].Value);

            return string.Format(CultureInfo.InvariantCulture, _linqAggregateFunctionClause, keyInTypeInfo, linqExp, linqExpForLambdaExpInAggFunc);
        }

        private void AppendGroupingFieldSpecsToSelectClause(Dictionary<string, List<PropertyDetails>> groupingFieldsSpecs, ref StringBuilder linqExpForColumnsInSelect)
        {
            string newPropertyName;
            foreach (var eachEntry in groupingFieldsSpecs)
            {
                foreach (PropertyDetails eachPropDetail in eachEntry.Value)
                {
                    // Every key becomes GroupingKey plus its property name, so two keys with the
                    // same property name under different entries make Add throw.
                    newPropertyName = string.Format(CultureInfo.InvariantCulture, "GroupingKey{0}", eachPropDetail.Name);
                    linqExpForColumnsInSelect.AppendFormat(CultureInfo.InvariantCulture, "{0} = grouping.Key.{1},", newPropertyName, eachPropDetail.Name);
                    _fieldNameAndTypeInfo.Add(newPropertyName, eachPropDetail);
                }
            }
        }

        private KeyValuePair<string, PropertyDetails> GetFirstValidItem(List<KeyValuePair<string, PropertyDetails>> allItems)
        {
            // Skips items whose key is null or blank. If none qualify, the default pair with a
            // null Value is returned and stored as the column's details.
            return allItems.Where(eachItem => !string.IsNullOrWhiteSpace(eachItem.Key)).FirstOrDefault();
        }

        /// <summary>
        /// Rewrites "eachX" references into "p.eachX" so they bind to the aggregate's lambda
        /// parameter. Each key is replaced only once, because a second pass would produce
        /// "p.p.eachX", and only as a whole name, so "eachX" is not found inside "eachXY".
        /// </summary>
        private string AppendLambdaExpressionVarToColumns(StringBuilder expression, List<KeyValuePair<string, PropertyDetails>> columnsInQuery)
        {
            // With no columns there is nothing to rewrite, so the text is returned as it is.
            if (columnsInQuery == null
                || columnsInQuery.Count == 0)
            {
                return expression.ToString();
            }

            var stringifiedExpression = expression.ToString();
            var columnsUpdated = new List<string>();

            foreach (var eachColumn in columnsInQuery)
            {
                if (!columnsUpdated.Contains(eachColumn.Key))
                {
                    // With key Orders, "eachOrders.Total + eachOrdersTax" becomes
                    // "p.eachOrders.Total + eachOrdersTax". A word boundary follows Orders only
                    // before the dot, not inside eachOrdersTax.
                    stringifiedExpression = Regex.Replace(stringifiedExpression, @"\beach" + eachColumn.Key + @"\b", "p.each" + eachColumn.Key);
                    columnsUpdated.Add(eachColumn.Key);
                }
            }
            return stringifiedExpression;
        }

        private bool IsDecimal(Type typeInfo)
        {
            // Accepts both decimal and nullable decimal.
            return typeInfo == typeof(decimal) || Nullable.GetUnderlyingType(typeInfo) == typeof(decimal);
        }

        #endregion
    }
}
