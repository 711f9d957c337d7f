/*
 * Holds one file's path, two versions and a status as plain get/set state with no checks or
 * comparison logic; SoftPaq keeps a list of these. Anything passed to the constructors or setters,
 * null included, is stored as given.
 */
using System;

namespace ImageDiags
{
    /// <summary>
    /// Provides the Properties and methods for accessing a significant file.
    /// </summary>
    public class SignificantFile
    {

        private string filePath = string.Empty;

        /// <summary>
        /// new Version() is 0.0, so an unset version compares lower than any real one such as 1.0.
        /// </summary>
        private Version fileVersion = new Version();

        private Version fileVersionFound = new Version();

        /// <summary>
        /// Starts at SoftPaqStatus's default, the unknown code, and no constructor sets it, so
        /// Status prints "not detected" until assigned.
        /// </summary>
        private SoftPaqStatus status = new SoftPaqStatus();

        public SignificantFile() { }

        /// <summary>
        /// Leaves FileVersionFound at 0.0 until the property is set.
        /// </summary>
        public SignificantFile(string filePath, Version fileVersion)
        {
            this.filePath = filePath;
            this.fileVersion = fileVersion;
        }

        public SignificantFile(string filePath, Version fileVersion, Version fileVersionFound)
        {
            this.filePath = filePath;
            this.fileVersion = fileVersion;
            this.fileVersionFound = fileVersionFound;
        }

        public string FilePath
        {
            get
            {
                return filePath;
            }
            set
            {
                filePath = value;
            }
        }

        public Version FileVersion
        {
            get
            {
                return fileVersion;
            }
            set
            {
                fileVersion = value;
            }
        }

        public Version FileVersionFound
        {
            get
            {
                return fileVersionFound;
            }
            set
            {
                fileVersionFound = value;
            }
        }

        public SoftPaqStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }
    }
}
