/*
 * Translates ScriptDom operator and function values into the C# or LINQ text that the converters
 * emit. Binary operators map to C# operators, and unsupported ones return the text "NOT SUPPORTED"
 * instead of throwing. Sort orders map to query-syntax keywords, aggregate names map to Enumerable
 * method names, and set operators map to the LINQ method that joins two queries.
 */
using Microsoft.Data.Schema.ScriptDom.Sql;

namespace SQLite2CELib
{
    public static class OperatorMappings
    {
        public static string GetMapping(BinaryExpressionType expType)
        {
            // Both not-equal spellings give !=. Bitwise operators, outer-join types, not-greater
            // and not-less, and any unlisted value all give the marker text.
            switch (expType)
            {
                case BinaryExpressionType.Add:
                    return "+";
                case BinaryExpressionType.And:
                    return "&&";
                case BinaryExpressionType.BitwiseAnd:
                case BinaryExpressionType.BitwiseOr:
                case BinaryExpressionType.BitwiseXor:
                    return "NOT SUPPORTED";
                case BinaryExpressionType.Divide:
                    return "/";
                case BinaryExpressionType.Equals:
                    return "==";
                case BinaryExpressionType.GreaterThan:
                    return ">";
                case BinaryExpressionType.GreaterThanOrEqualTo:
                    return ">=";
                case BinaryExpressionType.LeftOuterJoin:
                    return "NOT SUPPORTED";
                case BinaryExpressionType.LessThan:
                    return "<";
                case BinaryExpressionType.LessThanOrEqualTo:
                    return "<=";
                case BinaryExpressionType.Modulo:
                    return "%";
                case BinaryExpressionType.Multiply:
                    return "*";
                case BinaryExpressionType.NotEqualToBrackets:
                case BinaryExpressionType.NotEqualToExclamation:
                    return "!=";
                case BinaryExpressionType.NotGreaterThan:
                case BinaryExpressionType.NotLessThan:
                    return "NOT SUPPORTED";
                case BinaryExpressionType.Or:
                    return "||";
                case BinaryExpressionType.RightOuterJoin:
                    return "NOT SUPPORTED";
                case BinaryExpressionType.Subtract:
                    return "-";
                default:
                    return "NOT SUPPORTED";
            }
        }

        public static string GetMapping(SortOrder sortOrderOperator)
        {
            string mapping;
            switch (sortOrderOperator)
            {
                case SortOrder.Ascending:
                    mapping = "ascending";
                    break;
                case SortOrder.Descending:
                    mapping = "descending";
                    break;
                default:
                    mapping = "ascending";
                    break;
            }
            // Default to ascending since linq does not have a notion of default sort order.
            return mapping;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " avg " gives Average; any other name,
        /// COUNT included, gives an empty string.
        /// </summary>
        public static string GetAggregateFunctionMapping(string functionName)
        {
            switch (functionName.Trim().ToUpperInvariant())
            {
                case "SUM":
                    return "Sum";
                case "MIN":
                    return "Min";
                case "MAX":
                    return "Max";
                case "AVG":
                    return "Average";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Except and Intersect ignore all, and an unlisted type gives an empty string.
        /// </summary>
        public static string GetCompoundExpressionMapping(BinaryQueryExpressionType expType, bool all = false)
        {
            switch (expType)
            {
                case BinaryQueryExpressionType.Except:
                    return "Except";
                case BinaryQueryExpressionType.Intersect:
                    return "Intersect";
                case BinaryQueryExpressionType.Union:
                    // LINQ Union removes duplicates the way SQL UNION does, while Concat keeps
                    // them the way UNION ALL does.
                    if (all)
                        // select all pass in a concat rather than union.
                        return "Concat";
                    else
                        return "Union";
                default:
                    return string.Empty;
            }
        }
    }
}
