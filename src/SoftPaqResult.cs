using System;

namespace ImageDiags
{
    /// <summary>
    /// Provides the Properties and methods for accessing a SoftPaq record.
    /// </summary>
    [Serializable]
    public class SoftPaqResult : CollectionObjectBase
    {

        /// <summary>
        /// Gets or sets the Status.
        /// </summary>
        public string Status { get; set; } = " ";


        /// <summary>
        /// Gets or sets the SoftPaq ID.
        /// </summary>
        public string Id { get; set; } = " ";

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        public string Name { get; set; } = " ";

        /// <summary>
        /// Gets the type of the SoftPaq.
        /// </summary>
        public string Type { get; set; } = " ";

        /// <summary>
        /// Gets or sets the Category.
        /// </summary>
        public string Category { get; set; } = " ";

        /// <summary>
        /// Gets or sets the Version.
        /// </summary>
        public string Version { get; set; } = " ";

        /// <summary>
        /// Gets or sets the release date.
        /// </summary>
        public string ReleaseDate { get; set; } = " ";

        /// <summary>
        /// Gets or sets the Size.
        /// </summary>
        public string Size { get; set; } = " ";

    }
}
