/*
 * Models a SoftPaq status as one of six ordered integer codes, each with a display string, and
 * gives them value equality, ordering and sorting. Every comparison operator, CompareTo and
 * GetHashCode works on the raw code, so sorting puts out-of-date first and not-detected last.
 * Instances come from a code, a display string, or the static properties, and none can change
 * after construction.
 */
using System;

namespace ImageDiags
{
    /// <summary>
    /// Provides the properties and methods for accessing the status of a SoftPaq.
    /// </summary>
    [Serializable]
    public class SoftPaqStatus : IComparable<SoftPaqStatus>
    {

        // Do not chagne the integer values associated with the statuses, these are provide to
        // support status comparison.

        private const int OUTOFDATE = 0;

        private const int NOTINSTALLED = 1;

        private const int UPTODATE = 2;

        private const int SUPERCEDED = 3;

        private const int CVAFILENOTFOUND = 4;

        private const int UNKNOWN = 5;


        /// <summary>
        /// These texts are both what ToString prints and what the string constructor accepts.
        /// Editing one changes output and parsing together.
        /// </summary>
        private const string STRING_OUTOFDATE = "out of date";

        private const string STRING_NOTINSTALLED = "not installed";

        private const string STRING_UPTODATE = "up to date";

        private const string STRING_SUPERCEDED = "superceded";

        private const string STRING_CVAFILENOTFOUND = "cva file not found";

        private const string STRING_UNKNOWN = "not detected";

        /// <summary>
        /// Starts at UNKNOWN, so a parameterless instance ranks after every other named status and
        /// prints "not detected".
        /// </summary>
        private int value = UNKNOWN;

        public SoftPaqStatus() { }

        /// <summary>
        /// Stores the integer without a range check. A code such as 9 prints "not detected" through
        /// the default branch, yet compares greater than Unknown because comparisons use the raw
        /// number.
        /// </summary>
        public SoftPaqStatus(int value)
        {
            this.value = value;
        }

        /// <summary>
        /// Matches whole text, ignoring case under the invariant culture. "Up To Date" gives
        /// UPTODATE, while "uptodate" or any other unmatched text gives UNKNOWN.
        /// </summary>
        public SoftPaqStatus(string value)
        {
            this.value = StringValueToInt(value);
        }

        public override string ToString()
        {
            return IntValueToString(value);
        }

        /// <summary>
        /// Requires the same runtime type, so a subclass instance never equals a base instance with
        /// the same code.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            else if (this.GetType() != obj.GetType())
                return false;

            SoftPaqStatus other = (SoftPaqStatus)obj;

            if (other.value == this.value)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Compares codes, not references, so two results of UpToDate test equal.
        /// </summary>
        public static bool operator ==(SoftPaqStatus a, SoftPaqStatus b)
        {
            if (a.value == b.value)
                return true;
            else
                return false;
        }

        public static bool operator !=(SoftPaqStatus a, SoftPaqStatus b)
        {
            if (a.value != b.value)
                return true;
            else
                return false;
        }

        /// <summary>
        /// For example, Superceded (3) &gt; UpToDate (2) is true, and each other named status is
        /// less than Unknown (5).
        /// </summary>
        public static bool operator >(SoftPaqStatus a, SoftPaqStatus b)
        {
            if (a.value > b.value)
                return true;
            else
                return false;
        }

        public static bool operator >=(SoftPaqStatus a, SoftPaqStatus b)
        {
            if (a.value >= b.value)
                return true;
            else
                return false;
        }

        public static bool operator <(SoftPaqStatus a, SoftPaqStatus b)
        {
            if (a.value < b.value)
                return true;
            else
                return false;
        }

        public static bool operator <=(SoftPaqStatus a, SoftPaqStatus b)
        {
            if (a.value <= b.value)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the code itself, so equal statuses hash alike, as Equals requires.
        /// </summary>
        public override int GetHashCode()
        {
            return value;
        }

        /// <summary>
        /// Each call builds a new instance, so ReferenceEquals between two calls is false; compare
        /// with == or Equals.
        /// </summary>
        public static SoftPaqStatus OutOfDate
        {
            get
            {
                return new SoftPaqStatus(OUTOFDATE);
            }
        }

        public static SoftPaqStatus NotInstalled
        {
            get
            {
                return new SoftPaqStatus(NOTINSTALLED);
            }
        }

        public static SoftPaqStatus UpToDate
        {
            get
            {
                return new SoftPaqStatus(UPTODATE);
            }
        }

        public static SoftPaqStatus Superceded
        {
            get
            {
                return new SoftPaqStatus(SUPERCEDED);
            }
        }

        public static SoftPaqStatus CVAFileNotFound
        {
            get
            {
                return new SoftPaqStatus(CVAFILENOTFOUND);
            }
        }

        public static SoftPaqStatus Unknown
        {
            get
            {
                return new SoftPaqStatus(UNKNOWN);
            }
        }

        #region IComparable<SoftPaqStatus> Members

        /// <summary>
        /// Compares this instance to a specified SoftPaqStatus and returns an integer 
        /// that indicates whether this instance precedes, follows, or appears in the same position in the sort order as the specified SoftPaqStatus.
        /// </summary>
        /// <param name="other">The status to compare with this instance.</param>
        /// <returns>-1 if this instance precedes other, 1 if it follows, 0 if equal.</returns>
        public int CompareTo(SoftPaqStatus other)
        {
            // Returns exactly -1, 0 or 1. NotInstalled (1) against Superceded (3) gives -1, so
            // List.Sort orders ascending by code.
            if (value < other.value)
                return -1;
            else if (value > other.value)
                return 1;
            else
                return 0;
        }

        #endregion

        private string IntValueToString(int value)
        {
            switch (value)
            {
                case (UNKNOWN):
                    {
                        return STRING_UNKNOWN;
                    }
                case (UPTODATE):
                    {
                        return STRING_UPTODATE;
                    }
                case (SUPERCEDED):
                    {
                        return STRING_SUPERCEDED;
                    }
                case (NOTINSTALLED):
                    {
                        return STRING_NOTINSTALLED;
                    }
                case (OUTOFDATE):
                    {
                        return STRING_OUTOFDATE;
                    }
                case (CVAFILENOTFOUND):
                    {
                        return STRING_CVAFILENOTFOUND;
                    }
                // Any code without a named constant falls back to the unknown text.
                default:
                    {
                        return STRING_UNKNOWN;
                    }
            }
        }

        /// <summary>
        /// The six texts are distinct, so test order does not matter. No match gives UNKNOWN, the
        /// same result as the unknown text.
        /// </summary>
        private int StringValueToInt(string value)
        {
            if (value.Equals(STRING_UNKNOWN, StringComparison.InvariantCultureIgnoreCase))
                return UNKNOWN;
            else if (value.Equals(STRING_UPTODATE, StringComparison.InvariantCultureIgnoreCase))
                return UPTODATE;
            else if (value.Equals(STRING_SUPERCEDED, StringComparison.InvariantCultureIgnoreCase))
                return SUPERCEDED;
            else if (value.Equals(STRING_NOTINSTALLED, StringComparison.InvariantCultureIgnoreCase))
                return NOTINSTALLED;
            else if (value.Equals(STRING_OUTOFDATE, StringComparison.InvariantCultureIgnoreCase))
                return OUTOFDATE;
            else if (value.Equals(STRING_CVAFILENOTFOUND, StringComparison.InvariantCultureIgnoreCase))
                return CVAFILENOTFOUND;
            else
                return UNKNOWN;
        }
    }
}
