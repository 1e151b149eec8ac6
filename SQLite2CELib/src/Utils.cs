/*
 * Turns parsed SQL column and literal operands into C# expression text for the generated LINQ
 * query. A column is matched to a property of a class in the query through the schema helper and
 * written as each plus the class name, or its left-join results name, plus the property name,
 * optionally ending in .Value for nullable types. A literal is written according to the type of
 * the column it is compared with. The tables list and left-join map come from the constructor and
 * the alias map from the setter; all three are only read here, so they must be filled before the
 * columns that need them are converted.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Schema.ScriptDom.Sql;

namespace SQLite2CELib
{
    class Utils
    {
        TableSchemaHelper _schemaHelper;
        Dictionary<string, string> _entityNameAndLeftJoinedEntityName;
        List<string> _tablesInQuery;
        Dictionary<string, string> _tableAliasAndTableName;
        
        public Utils(TableSchemaHelper schemaHelper, List<string> tablesInQuery,
            Dictionary<string, string> entityNameAndLeftJoinedEntityName)
        {
            _schemaHelper = schemaHelper;
            _entityNameAndLeftJoinedEntityName = entityNameAndLeftJoinedEntityName;
            _tablesInQuery = tablesInQuery;
        }

        public Dictionary<string, string> TableAliasAndTableName
        {
            set
            {
                _tableAliasAndTableName = value;
            }
        }

        public string ExtractValFromColumn(Column column, out KeyValuePair<string, PropertyDetails> matchingClassNameAndTypeInfo, bool appendValueStringToNullableFields = false)
        {
            // With two identifiers, the second is the column and the first is a table name or
            // alias. Any other count takes the first identifier as the column name.
            int colDetailsIndex = column.Identifiers.Count == 2 ? 1 : 0;
            // Maps each class that has a property for this column name to that property's details.
            Dictionary<string, PropertyDetails> classNameAndTypeInfo = _schemaHelper.GetClassNameAndTypeInfo(
                    column.Identifiers[colDetailsIndex].Value);
            
            if (column.Identifiers.Count == 2)
            {
                // An alias is turned into its table name before the class lookup, so b.Id with
                // alias b resolves through b's table.
                string tableTypeName = _schemaHelper.GetClassNameForTableName(
                    _tableAliasAndTableName.ContainsKey(column.Identifiers[0].Value) ?
                    _tableAliasAndTableName[column.Identifiers[0].Value]
                    : column.Identifiers[0].Value);
                // Limits the match to that one class, which must also appear in the tables list.
                matchingClassNameAndTypeInfo = GetFirstMatchingClassNameAndTypeInfo(_tablesInQuery, classNameAndTypeInfo, tableTypeName);
                // For a left-joined class the prefix becomes, for example,
                // eachleftJoinOrderResults, the range variable that the left-join text introduces.
                string result = "each" + GetModifiedTableName(tableTypeName) + "." 
                    + matchingClassNameAndTypeInfo.Value.Name;

                if (appendValueStringToNullableFields && IsNullable(matchingClassNameAndTypeInfo.Value.TypeInfo))
                {
                    result = result + ".Value";
                }
                return result;
            }
            else
            {
                // Unqualified column: the first table in the tables list that has it wins. With
                // Customer listed before Order, Id becomes eachCustomer.Id.
                matchingClassNameAndTypeInfo = GetFirstMatchingClassNameAndTypeInfo(_tablesInQuery, classNameAndTypeInfo, null);

                if (matchingClassNameAndTypeInfo.Value == null)
                {
                    // A name that is not a column of the query's tables passes through unchanged,
                    // for example an alias or expression name.
                    return column.Identifiers[0].Value;
                }

                string typeAlias = GetModifiedTableName(matchingClassNameAndTypeInfo.Key);
                string result = "each" + typeAlias + "." + matchingClassNameAndTypeInfo.Value.Name;
                if (appendValueStringToNullableFields && IsNullable(matchingClassNameAndTypeInfo.Value.TypeInfo))
                {
                    result = result + ".Value";
                }
                return result;
            }
           
        }

        public object ExtractValueFromExpression(Expression expression,
            out KeyValuePair<string, PropertyDetails> matchingClassNameAndTypeInfo, Type typeForLiteralExp = null, bool appendValueStringToNullableFields = false)
        {
            object expressionResult = null;
            // Operands that are neither a column nor a literal return null with this empty pair.
            matchingClassNameAndTypeInfo = new KeyValuePair<string, PropertyDetails>(string.Empty, null);

            if (expression is Column)
            {
                expressionResult = ExtractValFromColumn(expression as Column, out matchingClassNameAndTypeInfo, appendValueStringToNullableFields);
            }
            else if (expression is Literal)
            {
                // The caller supplies the type a literal should take, in practice the other
                // operand's column type.
                expressionResult = ExtractValFromLiteral(expression as Literal, typeForLiteralExp);
            }
            return expressionResult;
        }

        public bool IsExpressionCondition(BinaryExpression expressionToTest)
        {
            // True if either operand is a column; ExtractJoinExpression uses it as the test for a
            // comparison leaf.
            return expressionToTest.FirstExpression is Column || expressionToTest.SecondExpression is Column;
        }

        public object ExtractValFromLiteral(Literal literal, Type dotNetTypeForLiteralValue)
        {
            // Only the text 1 becomes true and any other value becomes false, written as the
            // lower-case C# keywords.
            if (dotNetTypeForLiteralValue == typeof(bool) || dotNetTypeForLiteralValue == typeof(bool?))
            {
                return literal.Value == "1" ?
                       bool.TrueString.ToLowerInvariant() : bool.FalseString.ToLowerInvariant();
            }
            else if (dotNetTypeForLiteralValue == typeof(string))
            {
                return ToCSharpString(literal.Value);
            }
            else if (dotNetTypeForLiteralValue == typeof(DateTime) || dotNetTypeForLiteralValue == typeof(DateTime?))
            {
                // The raw value goes inside a DateTime.Parse call, so the date is parsed when the
                // generated query runs.
                return "DateTime.Parse(\"" + literal.Value + "\")";
            }

            // With no matching target type, null included, the literal's own kind decides. String
            // literals are quoted; other kinds, such as numbers, are returned as written.
            switch (literal.LiteralType)
            {
                case LiteralType.String:
                    return ToCSharpString(literal.Value);
            }
            return literal.Value;
        }

        /// <summary>
        /// Backslashes and quotes are escaped, so the C# string holds the SQL value.
        /// </summary>
        private static string ToCSharpString(string value)
        {
            // Backslashes are doubled before quotes are escaped; the reverse order would double
            // the backslashes just added for quotes. Example: O"x\ becomes "O\"x\\".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public void EnsureLhsExpIsColumn(Expression firstExp, Expression secondExp, out Expression lhsExp, out Expression rhsExp)
        {
            // If neither operand is a column they are swapped anyway, and if both are, the first
            // one stays on the left.
            if (firstExp is Column)
            {
                lhsExp = firstExp;
                rhsExp = secondExp;
            }
            else
            {
                lhsExp = secondExp;
                rhsExp = firstExp;
            }
        }

        private KeyValuePair<string, PropertyDetails> GetFirstMatchingClassNameAndTypeInfo(List<string> tablesInQuery,
            Dictionary<string, PropertyDetails> classNameAndTypeInfo, string tableNameInQuery)
        {
            // The outer loop runs over the tables list, so query order decides which class wins,
            // not the dictionary's order.
            foreach (var tableName in tablesInQuery)
            {
                foreach (var classNameAndTypeInfoEntry in classNameAndTypeInfo)
                {
                    if (classNameAndTypeInfoEntry.Key == tableName)
                    {
                        // When a class name is given, only that class is accepted, and others that
                        // have the column are skipped.
                        if (!string.IsNullOrEmpty(tableNameInQuery) && tableNameInQuery != classNameAndTypeInfoEntry.Key)
                        {
                            continue;
                        }

                        return classNameAndTypeInfoEntry;
                    }
                }
            }

            // No match: an empty key and null details, which ExtractValFromColumn treats as a
            // pass-through name for an unqualified column.
            return new KeyValuePair<string, PropertyDetails>(string.Empty, null);
        }

        private string GetModifiedTableName(string tableName)
        {
            //modifies tablename if it's a table that has been left joined to.
            if (_entityNameAndLeftJoinedEntityName.ContainsKey(tableName))
            {
                return _entityNameAndLeftJoinedEntityName[tableName];
            }
            return tableName;
        }

        private bool IsNullable(Type type)
        {
            // Only Nullable<T> has an underlying type, so reference types such as string count as
            // not nullable and never get .Value.
            return Nullable.GetUnderlyingType(type) != null;
        }
    }
}
