/*
 * Defines the logical and comparison operators, the latter tagged with their symbol, and a helper
 * that reads the tag back.
 */
using System;
using System.ComponentModel;

namespace Ionic
{
    internal enum LogicalConjunction
    {
        NONE,
        AND,
        OR,
        XOR,
    }

    internal enum ComparisonOperator
    {
        [Description(">")]
        GreaterThan,
        [Description(">=")]
        GreaterThanOrEqualTo,
        [Description("<")]
        LesserThan,
        [Description("<=")]
        LesserThanOrEqualTo,
        [Description("=")]
        EqualTo,
        [Description("!=")]
        NotEqualTo
    }

    internal sealed class EnumUtil
    {
        private EnumUtil() { }

        /// <summary>
        /// Returns the Description attribute of an enum value, or its name when it has none.
        /// </summary>
        internal static string GetDescription(System.Enum value)
        {
            // value must be a named member: for (ComparisonOperator)42, ToString gives "42", no
            // field matches, and fi is null.
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            // For example, GreaterThanOrEqualTo gives ">=", while LogicalConjunction.AND, which
            // has no attribute, gives "AND".
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }
}
