/*
 * Turns the table sources of a parsed SQL FROM clause into the from and join text of a LINQ query
 * over context members, naming each table's range variable "each" plus its class name. Convert
 * keeps the caller's type list and left-join map, then ExtractFromClause writes a from line for
 * each plain table and passes each join tree to ProcessJoinClause. ProcessJoinClause recurses and
 * calls ExtractJoinExpression to turn ON conditions into matching anonymous-type keys. Along the
 * way it adds class names to the type list, records aliases in TableAliasAndTableName and records
 * left-joined classes in the left-join map. Column text inside conditions comes from Utils, whose
 * alias map must already be assigned before a table-qualified column is converted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Schema.ScriptDom.Sql;
using System.Globalization;

namespace SQLite2CELib
{
    class FromClauseConverter
    {
        TableSchemaHelper _schemaHelper;
        string _tableNotFoundErrorMsg = "Converter could not find table: {0}. Either the table name is entered incorrectly or it is a view on another view.";
        /// <summary>
        /// {0} is the joined class, and {1} and {2} are the outer and inner key members. The into
        /// and DefaultIfEmpty pair keeps outer rows that have no match. Later column text must name
        /// the range variable eachleftJoin{0}Results, which is why PrepareJoinClause records that
        /// name.
        /// </summary>
        const string _linqQueryLeftJoinClause = "join each{0} in context.{0} on new {{ {1} }} equals new {{ {2} }} into leftJoin{0}Results from eachleftJoin{0}Results in leftJoin{0}Results.DefaultIfEmpty()";
        /// <summary>
        /// Both arguments receive the same class name, so the class Order gives "from eachOrder in
        /// context.Order".
        /// </summary>
        string _linqQueryFromClause = "from each{0} in context.{1}";
        /// <summary>
        /// Both sides are anonymous types with the same member names, so equals compares composite
        /// keys member by member.
        /// </summary>
        string _linqQueryInnerJoinClause = "join each{0} in context.{0} on  new {{ {1} }} equals  new {{ {2} }} ";
        /// <summary>
        /// The number pairs the two key lists: Condition0 on the outer side matches Condition0 on
        /// the inner side. The trailing comma is trimmed once all conditions are appended.
        /// </summary>
        string _linqQueryInnerJoinCondition = "Condition{0} = {1},";
        Utils _utils;
        StringBuilder _fromClause;
        /// <summary>
        /// Filled in place in the order tables are reached by the walk.
        /// </summary>
        List<string> _typesInQuery;
        Dictionary<string, string> _entityNameAndLeftJoinedEntityName;
        /// <summary>
        /// Maps an alias to its SQL table name. It is created once per instance and never cleared,
        /// so aliases accumulate across Convert calls.
        /// </summary>
        Dictionary<string, string> _tableAliasAndTableName;

        public FromClauseConverter(TableSchemaHelper schemaHelper, Utils utils)
        {
            _schemaHelper = schemaHelper;
            _utils = utils;
            _tableAliasAndTableName = new Dictionary<string, string>();
        }

        public Dictionary<string, string> TableAliasAndTableName
        {
            get
            {
                return _tableAliasAndTableName;
            }
        }

        /// <summary>
        /// The ref parameters are never reassigned. Both collections are stored and filled in
        /// place, so the caller sees every addition.
        /// </summary>
        public StringBuilder Convert(IList<TableSource> fromClause, ref List<string> tablesInQuery, 
            ref Dictionary<string, string> entityNameAndLeftJoinedEntityName)
        {
            _typesInQuery = tablesInQuery;
            _entityNameAndLeftJoinedEntityName = entityNameAndLeftJoinedEntityName;
            return ExtractFromClause(fromClause);
        }

        private StringBuilder ExtractFromClause(IList<TableSource> fromclauses)
        {
            // A fresh builder for each call. ProcessJoinClause tests its length to decide whether
            // a table starts the query.
            _fromClause = new StringBuilder();
            foreach (var item in fromclauses)
            {
                // Each plain table adds its own from line, so comma-separated tables become
                // successive from clauses, a cross product. TableSource kinds other than these two
                // are skipped.
                if (item is SchemaObjectTableSource)
                {
                    ProcessSimpleFromClause((item as SchemaObjectTableSource), ref _fromClause);
                }
                else if (item is QualifiedJoin)
                {
                    ProcessJoinClause((item as QualifiedJoin), ref _fromClause);
                }
            }

            return _fromClause;
        }

        private void ProcessSimpleFromClause(SchemaObjectTableSource fromClause, ref StringBuilder linqFromClause)
        {
            // Only the first identifier is read as the table name.
            string tableName = fromClause.SchemaObject.Identifiers[0].Value;
            UpdateTableAliasInfo(fromClause, tableName);
            string typeNameForTableName = _schemaHelper.GetClassNameForTableName(tableName);

            // An empty class name means the schema helper has no class for this table, and
            // conversion stops.
            if (string.IsNullOrEmpty(typeNameForTableName))
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, _tableNotFoundErrorMsg, tableName)); 
            }
            
            _typesInQuery.Add(typeNameForTableName);
            linqFromClause.AppendFormat(_linqQueryFromClause, typeNameForTableName, typeNameForTableName);
            linqFromClause.Append(Environment.NewLine);
        }

        /// <summary>
        /// Walks the join tree depth-first, left side before right. The first table reached becomes
        /// the "from" range, and every later table is joined against the text already built. A join
        /// nested on the right of outerJoin joins its first table on outerJoin's condition.
        /// </summary>
        private void ProcessJoinClause(QualifiedJoin joinClause, ref StringBuilder linqFromClause, QualifiedJoin outerJoin = null)
        {
            // Example: for a tree whose FirstTableSource is the A-B inner join and whose
            // SecondTableSource is C as a left join, the recursion writes the from line for A, an
            // inner join for B on the A-B condition, and then a left join for C on the outer
            // condition.
            if (joinClause == null)
            {
                return;
            }

            //joinClause.FirstTableSource and joinClause.SecondTableSource can be either table (SchemaObjectTableSource) or  QualifiedJoin
            SchemaObjectTableSource lhsTableInfo, rhsTableInfo;
            StringBuilder lhsExp, rhsExp;
            string typeNameForTableName;

            //Left succeeds to right in a join clause; extract the condition (between 2)
            if (joinClause.FirstTableSource is SchemaObjectTableSource)
            {
                lhsTableInfo = joinClause.FirstTableSource as SchemaObjectTableSource;
                string tableName = lhsTableInfo.SchemaObject.Identifiers[0].Value;
                UpdateTableAliasInfo(lhsTableInfo, tableName);
                // The name is first tried as an alias key; if it is not one, the table name is
                // used as written.
                typeNameForTableName = _schemaHelper.GetClassNameForTableName(_tableAliasAndTableName.ContainsKey(tableName) ? 
                    _tableAliasAndTableName[tableName] : tableName);

                if (string.IsNullOrEmpty(typeNameForTableName))
                {
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                        _tableNotFoundErrorMsg, tableName));
                }

                _typesInQuery.Add(typeNameForTableName);

                // The first table reached in the whole FROM text becomes the from range. A
                // non-empty builder means this table has to be joined instead.
                if (linqFromClause.Length == 0)
                {
                    linqFromClause.AppendFormat(_linqQueryFromClause, typeNameForTableName, typeNameForTableName);
                    linqFromClause.Append(Environment.NewLine);
                }
                else
                {
                    lhsExp = new StringBuilder();
                    rhsExp = new StringBuilder();
                    //In this case, FirstTableSource is the RHS table as it's from a qualified join further up in the tree.
                    ExtractJoinExpression((outerJoin ?? joinClause).SearchCondition as BinaryExpression, typeNameForTableName, ref lhsExp, ref rhsExp);
                   
                    //Remove the trailing comma from exp.
                    RemoveCommaFromEndOfStr(ref lhsExp);
                    RemoveCommaFromEndOfStr(ref rhsExp);

                    // This path uses the inner-join template directly, with no trailing newline
                    // and no left-join mapping for this table.
                    linqFromClause.AppendFormat(_linqQueryInnerJoinClause, typeNameForTableName,
                         lhsExp, rhsExp);
                }
            }
            else
            {
                // The left child is itself a join: recurse, passing the same outerJoin through
                // unchanged.
                ProcessJoinClause(joinClause.FirstTableSource as QualifiedJoin, ref linqFromClause, outerJoin);
            }

            if (joinClause.SecondTableSource is SchemaObjectTableSource)
            {
                rhsTableInfo = joinClause.SecondTableSource as SchemaObjectTableSource;
                string tableName = rhsTableInfo.SchemaObject.Identifiers[0].Value;
                UpdateTableAliasInfo(rhsTableInfo, tableName);
                typeNameForTableName = _schemaHelper.GetClassNameForTableName(_tableAliasAndTableName.ContainsKey(tableName) ? 
                    _tableAliasAndTableName[tableName] : tableName);

                if (string.IsNullOrEmpty(typeNameForTableName))
                {
                    throw new NotSupportedException( string.Format(CultureInfo.InvariantCulture,
                        _tableNotFoundErrorMsg, tableName));
                }

                _typesInQuery.Add(typeNameForTableName);

                if (linqFromClause.Length == 0)
                {
                    linqFromClause.AppendFormat(_linqQueryFromClause, typeNameForTableName, typeNameForTableName);
                    linqFromClause.Append(Environment.NewLine);
                }
                else
                {
                    lhsExp = new StringBuilder();
                    rhsExp = new StringBuilder();
                    //In this case, SecondTableSource is the RHS table as it's from a qualified join further up in the tree.
                    ExtractJoinExpression(joinClause.SearchCondition as BinaryExpression, typeNameForTableName, ref lhsExp, ref rhsExp);
                   
                    //Remove the trailing comma from exp.
                    RemoveCommaFromEndOfStr(ref lhsExp);
                    RemoveCommaFromEndOfStr(ref rhsExp);

                    // PrepareJoinClause picks the template by join type and may record the
                    // left-join name.
                    linqFromClause.Append(PrepareJoinClause(joinClause, typeNameForTableName, lhsExp, rhsExp));
                    linqFromClause.Append(Environment.NewLine);
                }
            }
            else
            {
                // The right child is a join, so this join becomes its outerJoin. Its first table
                // is then joined on this join's condition.
                ProcessJoinClause(joinClause.SecondTableSource as QualifiedJoin, ref linqFromClause, joinClause);
            }
        }

        private string PrepareJoinClause(QualifiedJoin joinClause, string typeNameForTableName, 
            StringBuilder lhsExp, StringBuilder rhsExp)
        {
            string result = string.Empty;
            switch (joinClause.QualifiedJoinType)
            {
                case QualifiedJoinType.LeftOuter:
                    // This runs only after ExtractJoinExpression has built the keys, so the ON
                    // condition still names eachX, the join's own range variable. Later column
                    // text uses the results name. A second left join to the same class makes Add
                    // throw.
                    UpdateLeftJoinEntityNameMapping(typeNameForTableName,
                        string.Format(CultureInfo.InvariantCulture, "leftJoin{0}Results", typeNameForTableName));
                    result = string.Format(CultureInfo.InvariantCulture,
                        _linqQueryLeftJoinClause, typeNameForTableName, lhsExp, rhsExp);
                    break;
                case QualifiedJoinType.Inner:
                    result = string.Format(CultureInfo.InvariantCulture,
                        _linqQueryInnerJoinClause, typeNameForTableName, lhsExp, rhsExp);
                    break;
                // Right, full and any other join types stop conversion with a plain Exception.
                case QualifiedJoinType.RightOuter:
                    throw new Exception("Not Supported");
                case QualifiedJoinType.FullOuter:
                    throw new Exception("Not Supported");
                default:
                    throw new Exception("Not Supported");
            }
            return result;
        }

        /// <summary>
        /// Conditions are flattened into parallel key lists. A leaf compares a column, and any
        /// non-leaf is treated as an AND of its children. OR is not told apart. Returns the index
        /// for the next condition.
        /// </summary>
        private int ExtractJoinExpression(BinaryExpression searchCondition,
            string rhsTableName, ref StringBuilder lhsExp, ref StringBuilder rhsExp, int conditionIndex = 0)
        {
            // Leaf: at least one operand is a column.
            if (_utils.IsExpressionCondition(searchCondition))
            {
                KeyValuePair<string, PropertyDetails> lhsTypeInfo, rhsTypeInfo;
                Expression lhsExpElement, rhsExpElement;
                // The column operand is moved to the left, so its property type can drive how a
                // literal on the right is written.
                _utils.EnsureLhsExpIsColumn(searchCondition.FirstExpression, searchCondition.SecondExpression, out lhsExpElement, out rhsExpElement);
                object lhsExpResult = _utils.ExtractValueFromExpression(lhsExpElement, out lhsTypeInfo, null, true);
                // With the final argument true, nullable members are written with .Value on both
                // sides.
                object rhsExpResult = _utils.ExtractValueFromExpression(rhsExpElement, out rhsTypeInfo, lhsTypeInfo.Value.TypeInfo, true);
                
                // A LINQ join wants outer-side keys before equals and the joined range's keys
                // after it. If the left text names the table being joined, the two sides swap.
                // Example: joining Order ON o.CustId = c.Id gives Condition0 = eachCustomer.Id on
                // the left and Condition0 = eachOrder.CustId on the right.
                if (lhsExpResult.ToString().StartsWith("each" + rhsTableName + ".", StringComparison.Ordinal))
                {
                    object temp = lhsExpResult;
                    lhsExpResult = rhsExpResult;
                    rhsExpResult = temp;
                }

                lhsExp.AppendFormat(_linqQueryInnerJoinCondition, conditionIndex, lhsExpResult);
                rhsExp.AppendFormat(_linqQueryInnerJoinCondition, conditionIndex, rhsExpResult);
                // Returns the next index, so a.x = b.x AND a.y = b.y numbers its leaves Condition0
                // and Condition1.
                return conditionIndex + 1;
            }

            else
            {
                // Operands that are not a BinaryExpression add no condition.
                if (searchCondition.FirstExpression is BinaryExpression)
                {
                    conditionIndex = ExtractJoinExpression(searchCondition.FirstExpression as BinaryExpression, rhsTableName, ref lhsExp, ref rhsExp,
                        conditionIndex);
                }
                if (searchCondition.SecondExpression is BinaryExpression)
                {
                    conditionIndex = ExtractJoinExpression(searchCondition.SecondExpression as BinaryExpression, rhsTableName, ref lhsExp, ref rhsExp,
                        conditionIndex);
                }
            }
            return conditionIndex;
        }

        private void UpdateLeftJoinEntityNameMapping(string entityName, string leftJoinedEntityName)
        {
            _entityNameAndLeftJoinedEntityName.Add(entityName, leftJoinedEntityName);
        }

        private void RemoveCommaFromEndOfStr(ref StringBuilder stringWithComma)
        {
            // Drops the last character unconditionally. If no leaf was found, the builder is empty
            // and Remove throws ArgumentOutOfRangeException.
            stringWithComma.Remove(stringWithComma.Length - 1, 1);
        }

        private void UpdateTableAliasInfo(SchemaObjectTableSource tableSource, string tableName)
        {
            if (tableSource.Alias != null)
            {
                // Add throws on a repeated alias. A table without an alias is not recorded and is
                // looked up by its own name.
                _tableAliasAndTableName.Add(tableSource.Alias.Value, tableName);
            }
        }
    }
}
