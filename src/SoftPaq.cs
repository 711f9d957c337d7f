/*
 * Gathers the fields of one SoftPaq into one serializable object derived from
 * CollectionObjectBase: identity, version, release data, download and CVA locations, compliance
 * flags, significant files, hardware IDs and status. Every property reads or writes its backing
 * field directly, with no validation and no updates to other fields, so whoever builds the object
 * must fill it consistently. Strings start empty, versions at 0.0, the date at DateTime.MinValue,
 * the size at zero and the status at unknown. A field is therefore null only if a caller assigns
 * null.
 */
using System;
using System.Collections.Generic;

namespace ImageDiags
{
    /// <summary>
    /// Provides the Properties and methods for accessing a SoftPaq.
    /// </summary>
    [Serializable]
    public class SoftPaq : CollectionObjectBase
    {

        private string id = string.Empty;

        private string name = string.Empty;

        /// <summary>
        /// Keeps the version as raw text, apart from the parsed version field. Setting either one
        /// leaves the other unchanged, so code that fills both must keep them in step.
        /// </summary>
        private string versionString = string.Empty;

        /// <summary>
        /// new Version() is 0.0, so an unset version compares lower than any real release such as
        /// 1.0.
        /// </summary>
        private Version version = new Version();

        private string type = string.Empty;

        private string category = string.Empty;

        private string releaseType = string.Empty;

        /// <summary>
        /// new DateTime() equals DateTime.MinValue, which stands in as the release date until one
        /// is assigned.
        /// </summary>
        private DateTime dateReleased = new DateTime();

        private string purpose = string.Empty;

        private string url = string.Empty;

        /// <summary>
        /// Starts at zero, so a zero size cannot be told apart from a size never set.
        /// </summary>
        private long size = 0;

        private string supportedLanguages = string.Empty;

        private string supportedOS = string.Empty;

        private string cvaFileUrl = string.Empty;

        private string cvaFilePath = string.Empty;

        private string releaseNotesUrl = string.Empty;

        private string silentInstall = string.Empty;

        /// <summary>
        /// Both compliance flags start false and stay false unless a caller sets them.
        /// </summary>
        private bool ssmCompliant = false;

        private bool dpbCompliant = false;

        private string cvaDriverPath = string.Empty;

        private Version cvaDriverVersion = new Version();

        private Version cvaDriverVersionFound = new Version();

        /// <summary>
        /// Created with the object and exposed only through a getter. Callers add and remove items
        /// in place and cannot replace the list or set it to null.
        /// </summary>
        private List<SignificantFile> significantFiles = new List<SignificantFile>();

        /// <summary>
        /// Created with the object like the significant-file list, but exposed as
        /// IList&lt;string&gt; rather than List&lt;string&gt;.
        /// </summary>
        private List<string> hardwareIds = new List<string>();

        private string matchingSystemDeviceId = string.Empty;

        private string supersededSoftPaqId = string.Empty;

        private string md5 = string.Empty;

        /// <summary>
        /// Each SoftPaq gets its own status instance. It starts at the unknown code, which sorts
        /// after every other named status.
        /// </summary>
        private SoftPaqStatus status = new SoftPaqStatus();

        public SoftPaq()
        {
        }

        /// <summary>
        /// Sets only the id; every other field keeps its default.
        /// </summary>
        public SoftPaq(string id)
        {
            this.id = id;
        }

        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string VersionString
        {
            get
            {
                return versionString;
            }
            set
            {
                versionString = value;
            }
        }

        public Version Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        public string Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        public string Category
        {
            get
            {
                return category;
            }
            set
            {
                category = value;
            }
        }

        public string ReleaseType
        {
            get
            {
                return releaseType;
            }
            set
            {
                releaseType = value;
            }
        }

        public DateTime DateReleased
        {
            get
            {
                return dateReleased;
            }
            set
            {
                dateReleased = value;
            }
        }

        public string Purpose
        {
            get
            {
                return purpose;
            }
            set
            {
                purpose = value;
            }
        }

        public string URL
        {
            get
            {
                return url;
            }
            set
            {
                url = value;
            }
        }

        public long Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }

        public string SupportedLanguages
        {
            get
            {
                return supportedLanguages;
            }
            set
            {
                supportedLanguages = value;
            }
        }

        public string SupportedOS
        {
            get
            {
                return supportedOS;
            }
            set
            {
                supportedOS = value;
            }
        }

        public string CvaFileUrl
        {
            get
            {
                return cvaFileUrl;
            }
            set
            {
                cvaFileUrl = value;
            }
        }

        public string CvaFilePath
        {
            get
            {
                return cvaFilePath;
            }
            set
            {
                cvaFilePath = value;
            }
        }

        public string ReleaseNotesUrl
        {
            get
            {
                return releaseNotesUrl;
            }
            set
            {
                releaseNotesUrl = value;
            }
        }

        public string SilentInstall
        {
            get
            {
                return silentInstall;
            }
            set
            {
                silentInstall = value;
            }
        }

        public bool SSMCompliant
        {
            get 
            { 
                return ssmCompliant; 
            }
            set
            {
                ssmCompliant = value;
            }
        }

        public bool DPBCompliant
        {
            get
            {
                return dpbCompliant;
            }
            set
            {
                dpbCompliant = value;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made through it are seen by every holder
        /// of this SoftPaq.
        /// </summary>
        public List<SignificantFile> SignificantFiles
        {
            get
            {
                return significantFiles;
            }
        }

        /// <summary>
        /// Returns the same live list typed as IList&lt;string&gt;. Callers can add or remove IDs
        /// but need a cast for List-only methods such as Sort.
        /// </summary>
        public IList<string> HardwareIds
        {
            get
            {
                return hardwareIds;
            }
        }

        public string SupersededSoftPaqId
        {
            get
            {
                return supersededSoftPaqId;
            }
            set
            {
                supersededSoftPaqId = value;
            }
        }

        public string MD5
        {
            get
            {
                return md5;
            }
            set
            {
                md5 = value;
            }
        }

        /// <summary>
        /// Sharing one status instance between objects does not link their statuses. SoftPaqStatus
        /// sets its code only in constructors, so an instance never changes.
        /// </summary>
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
