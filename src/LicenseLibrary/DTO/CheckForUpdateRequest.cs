namespace LicenseLibrary.DTO
{
    /// <summary>
    /// REquest object for the CheckForUpdate method
    /// </summary>
    public class CheckForUpdateRequest
    {
        /// <summary>
        /// Gets or sets the full version string of the product. EX: Awesome Product 1.2.0.231
        /// </summary>
        /// <value>The full product version string.</value>
        public string FullVersion { get; set; }
        /// <summary>
        /// Gets or sets the product full name. EX: Awesome Product
        /// </summary>
        /// <value>The product.</value>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets the JSON data equivalent of this instance.
        /// </summary>
        /// <value>The json data.</value>
        public string JsonData
        {
            // Serialized again on every read, so the string always reflects the current
            // FullVersion and ProductName.
            get { return JSONHelper.Serialize<CheckForUpdateRequest>(this); }
        }
    }
}
