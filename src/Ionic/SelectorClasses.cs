/*
 * Selection criteria form a tree that is evaluated either against a path on disk or against a zip
 * entry. Leaf criteria compare one property, the byte size or whether the item is a directory or
 * file, against a stored value using a ComparisonOperator. Compound nodes join two subtrees with
 * AND, OR or XOR, and short-circuit where the left result already decides the outcome. Callers
 * fill the fields directly before calling Evaluate, and ToString renders a whole tree as nested
 * parenthesised text.
 */
using System;
using System.Text;
using System.IO;

namespace Ionic
{
    /// <summary>
    /// Each criterion implements both overloads, so the same tree can filter files on disk and
    /// entries already inside an archive.
    /// </summary>
    internal abstract class SelectionCriterion
    {
        internal abstract bool Evaluate(String filename);
        internal abstract bool Evaluate(Ionic.Zip.ZipEntry entry);

        internal virtual bool Verbose
        {
            get;
            set;
        }

        /// <summary>
        /// Calls to this method are dropped at build time unless the SelectorTrace symbol is
        /// defined for the calling code, so their arguments are not evaluated either.
        /// </summary>
        [System.Diagnostics.Conditional("SelectorTrace")]
        protected static void CriterionTrace(string format, params object[] args)
        {
        }
    }

    internal class SizeCriterion : SelectionCriterion
    {
        internal ComparisonOperator Operator;
        /// <summary>
        /// Size is in bytes and is compared with the file length or the entry's uncompressed size.
        /// </summary>
        internal Int64 Size;
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("size ")
              .Append(EnumUtil.GetDescription(Operator))
              .Append(" ")
              .Append(Size.ToString());
            return sb.ToString();
        }

        internal override bool Evaluate(string filename)
        {
            // If the path does not name an existing file, reading Length throws instead of
            // returning false.
            FileInfo fi = new System.IO.FileInfo(filename);
            return _Evaluate(fi.Length);
        }

        /// <summary>
        /// Length is the item's size. With Size 1000 and LesserThan, a 999-byte item gives true and
        /// a 1000-byte item gives false. An operator outside the six handled values throws
        /// ArgumentException rather than quietly failing to match.
        /// </summary>
        private bool _Evaluate(Int64 Length)
        {
            bool result = false;
            switch (Operator)
            {
                case ComparisonOperator.GreaterThanOrEqualTo:
                    result = (Length >= Size);
                    break;
                case ComparisonOperator.GreaterThan:
                    result = (Length > Size);
                    break;
                case ComparisonOperator.LesserThanOrEqualTo:
                    result = (Length <= Size);
                    break;
                case ComparisonOperator.LesserThan:
                    result = (Length < Size);
                    break;
                case ComparisonOperator.EqualTo:
                    result = (Length == Size);
                    break;
                case ComparisonOperator.NotEqualTo:
                    result = (Length != Size);
                    break;
                default:
                    throw new ArgumentException("Operator");
            }
            return result;
        }

        internal override bool Evaluate(Ionic.Zip.ZipEntry entry)
        {
            // The entry is judged by the length of its content once extracted, not by the bytes it
            // occupies in the archive.
            return _Evaluate(entry.UncompressedSize);
        }
    }


    internal class TypeCriterion : SelectionCriterion
    {
        /// <summary>
        /// Holds 'D' or 'F' once AttributeString is set, and Evaluate treats any value other than
        /// 'D' as the file test.
        /// </summary>
        private char ObjectType;

        internal string AttributeString
        {
            get
            {
                return ObjectType.ToString();
            }
            set
            {
                // Only a single uppercase D or F is accepted, so "d" or "DF" throws.
                if (value.Length != 1 ||
                       (value[0] != 'D' && value[0] != 'F'))
                    throw new ArgumentException("Specify a single character: either D or F");
                ObjectType = value[0];
            }
        }

        internal ComparisonOperator Operator;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("type ")
              .Append(EnumUtil.GetDescription(Operator))
              .Append(" ")
              .Append(AttributeString);
            return sb.ToString();
        }

        internal override bool Evaluate(string filename)
        {
            bool result = (ObjectType == 'D')
                ? Directory.Exists(filename)
                : File.Exists(filename);  // ObjectType == 'F'


            // Every operator other than EqualTo inverts the test. For example, type 'F' with
            // NotEqualTo on an existing directory gives File.Exists false, which becomes true, and
            // a path that does not exist also becomes true.
            if (Operator != ComparisonOperator.EqualTo) result = !result;
            return result;
        }

        internal override bool Evaluate(Ionic.Zip.ZipEntry entry)
        {
            // For entries, 'F' simply means "not a directory", so each entry matches exactly one
            // of D or F.
            bool result = (ObjectType == 'D')
                ? entry.IsDirectory
                : !entry.IsDirectory;

            if (Operator != ComparisonOperator.EqualTo) result = !result;
            return result;
        }
    }


    internal class CompoundCriterion : SelectionCriterion
    {
        internal LogicalConjunction Conjunction;
        internal SelectionCriterion Left;
        private SelectionCriterion _Right;
        /// <summary>
        /// The setter keeps Conjunction consistent with Right. Clearing Right resets it to NONE,
        /// and assigning a Right while it is NONE defaults it to AND, but an OR or XOR set earlier
        /// is kept. Setting Conjunction after Right overrides that default.
        /// </summary>
        internal SelectionCriterion Right
        {
            get { return _Right; }
            set
            {
                _Right = value;
                if (_Right == null) this.Conjunction = LogicalConjunction.NONE;
                else if (this.Conjunction == LogicalConjunction.NONE)
                    this.Conjunction = LogicalConjunction.AND;
            }
        }

        internal override bool Evaluate(string filename)
        {
            bool result = Left.Evaluate(filename);
            // A node whose Conjunction is NONE reaches the default case and throws here.
            switch (Conjunction)
            {
                case LogicalConjunction.AND:
                    if (result)   // short-circuit
                        result = Right.Evaluate(filename);
                    break;
                case LogicalConjunction.OR:
                    if (!result)   // short-circuit
                        result = Right.Evaluate(filename);
                    break;
                case LogicalConjunction.XOR:
                    // XOR cannot short-circuit, because the result depends on both sides.
                    result = result ^ Right.Evaluate(filename);
                    break;
                default:
                    throw new ArgumentException("Conjunction");
            }
            return result;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The conjunction is printed by its enum name, and a missing side is printed as
            // "null", so a partly built node can still be shown.
            sb.Append("(")
              .Append((Left != null) ? Left.ToString() : "null")
              .Append(" ")
              .Append(Conjunction.ToString())
              .Append(" ")
              .Append((Right != null) ? Right.ToString() : "null")
              .Append(")");
            return sb.ToString();
        }

        internal override bool Evaluate(Ionic.Zip.ZipEntry entry)
        {
            bool result = Left.Evaluate(entry);
            // With NONE this switch matches no case, and the left result is returned as it is.
            switch (Conjunction)
            {
                case LogicalConjunction.AND:
                    if (result)   // short-circuit
                        result = Right.Evaluate(entry);
                    break;
                case LogicalConjunction.OR:
                    if (!result)   // short-circuit
                        result = Right.Evaluate(entry);
                    break;
                case LogicalConjunction.XOR:
                    result = result ^ Right.Evaluate(entry);
                    break;
            }
            return result;
        }

    }
}
