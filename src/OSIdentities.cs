using System;

namespace ImageDiags
{


    /// <summary>
    /// This struct encapslates the OSIdentity information
    /// that we need in order to correctly specify the parent OS
    /// and when applicable servicing release  of the image we are working with.
    /// </summary>
    public struct OSIdentity
    {
    
        #region Public Struct Members

        /// <summary>
        /// This is the OSId used inside of the Softpaq Metadata.
        /// </summary>
        public string OSId;

        /// <summary>
        /// This is the displayed name of the image.
        /// </summary>
        public string Name;

        /// <summary>
        /// This is the canonical name of the OS as used in SSM.
        /// </summary>
        public string SSM_Name;

        #endregion

        #region Public Constructor
        /// <summary>
        /// A constructor for the osidentity struct.
        /// </summary>
        /// <param name="osid">The OSId member.</param>
        /// <param name="name">The Name member.</param>
        /// <param name="ssm_name">The SSM_Name member.</param>
        public OSIdentity(string osid, string name, string ssm_name)
        {
            // No field is checked; null, empty or duplicate values are stored as given.
            this.OSId = osid;
            this.Name = name;
            this.SSM_Name = ssm_name;
        }
        #endregion
    }


    /// <summary>
    /// This struct packages up two OSIdentity structs into one unit.
    /// One for the base OS and one for the service release.
    /// </summary>
    public struct OSIdentities
    {

        #region Public Struct Members

        /// <summary>
        /// This is the identity of the base OS.
        /// </summary>
        public OSIdentity BaseOS;

        /// <summary>
        /// This is the identity of the service release.
        /// </summary>
        public OSIdentity ServiceReleaseOS;


        #endregion

        #region Public Constructor
        /// <summary>
        /// A constructor for the OSIdentities struct.
        /// </summary>
        /// <param name="baseOS">The identity of the base OS.</param>
        /// <param name="serviceRelease">The identity of the service release.</param>
        public OSIdentities(OSIdentity baseOS, OSIdentity serviceRelease)
        {
            // Both identities are copied by value, so later changes to the caller's structs do not
            // reach this instance.
            this.BaseOS = baseOS;
            this.ServiceReleaseOS = serviceRelease;
        }
        #endregion

        /// <summary>
        /// True only when the service release identity differs from an unset OSIdentity; a struct
        /// built with new OSIdentities(base, default(OSIdentity)) reports no service release.
        /// </summary>
        public bool HasServiceRelease
        {
            get
            {
                // A default OSIdentity has all three strings null, so any service release with at
                // least one field set, even to an empty string, counts as present. Equals here
                // compares the three fields by value.
                if (ServiceReleaseOS.Equals(default(OSIdentity)))
                    return false;
                else
                    return true;

            }
        }
    }
}
