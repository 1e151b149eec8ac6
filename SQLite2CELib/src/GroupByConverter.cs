/*
 * Renders a parsed GROUP BY clause as the text of a LINQ group clause. Convert passes each
 * expression grouping through the shared Utils and joins the rendered keys with commas. It then
 * groups an anonymous object of every "each"-prefixed table variable by those keys. Alongside the
 * text it returns the property details of each key, bucketed under the key string Utils pairs with
 * the column. SelectClauseConverter.Convert takes that same shape to emit grouping.Key members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Schema.ScriptDom.Sql;

namespace SQLite2CELib
{
    class GroupByConverter
    {
        #region Fields

        /// <summary>
        /// Doubled braces are literal braces; for tables A and B and keys x and y this yields
        /// "group new { eachA,eachB } by new { x,y } into grouping", and the select clause later
        /// reads from "grouping".
        /// </summary>
        private string _linqQueryGroupClause = "group new {{ {0} }} by new {{ {1} }} into grouping";

        Utils _utils;
        #endregion

        #region Constructors

        public GroupByConverter(Utils utils)
        {
            _utils = utils;
        }

        #endregion

        #region Public Methods

        public StringBuilder Convert(GroupByClause groupByClause, ref List<string> tablesInQuery, out Dictionary<string, List<PropertyDetails>> groupingFieldsSpecs)
        {
            groupingFieldsSpecs = new Dictionary<string, List<PropertyDetails>>();
            var linq = new StringBuilder();
            ExpressionGroupingSpecification expressionGroupingSpecification;
            var groupingFieldPropertySpecs = new StringBuilder();

            foreach (GroupingSpecification eachGroupingSpecification in groupByClause.GroupingSpecifications)
            {
                if (eachGroupingSpecification is ExpressionGroupingSpecification)
                {
                    expressionGroupingSpecification = eachGroupingSpecification as ExpressionGroupingSpecification;

                    groupingFieldPropertySpecs.Append(_utils.ExtractValueFromExpression(expressionGroupingSpecification.Expression,out var matchingClassNameAndTypeInfo, null, false).ToString());

                    // A key seen before gets the new property appended to its existing list, so
                    // two groupings that share a key share one list.
                    if (groupingFieldsSpecs.ContainsKey(matchingClassNameAndTypeInfo.Key))
                    {
                        groupingFieldsSpecs[matchingClassNameAndTypeInfo.Key].Add(matchingClassNameAndTypeInfo.Value);
                    }
                    else
                    {
                        var newGroupingField = new List<PropertyDetails>();
                        newGroupingField.Add(matchingClassNameAndTypeInfo.Value);
                        groupingFieldsSpecs.Add(matchingClassNameAndTypeInfo.Key, newGroupingField);
                    }

                    groupingFieldPropertySpecs.Append(",");
                }
            }

            // Drops the trailing comma. At least one expression grouping is required, since an
            // empty builder makes Length-1 equal -1 and Remove throws.
            groupingFieldPropertySpecs.Remove(groupingFieldPropertySpecs.Length-1, 1);

            var eachTable = new StringBuilder();

            foreach (var eachTableName in tablesInQuery)
            {
                    eachTable.Append("each" + eachTableName);
                    eachTable.Append(",");
            }

            // Likewise an empty tablesInQuery leaves nothing to trim, and this Remove throws.
            eachTable.Remove(eachTable.Length - 1, 1);

            linq.AppendFormat(_linqQueryGroupClause, eachTable, groupingFieldPropertySpecs);

            linq.Append(Environment.NewLine);

            return linq;
        }

        #endregion
    }
}
