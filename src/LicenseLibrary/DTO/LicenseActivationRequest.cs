namespace LicenseLibrary.DTO
{
    using System;

    /// <summary>
    /// Request object for the ActivateLicense proxy method.
    /// </summary>
    public class LicenseActivationRequest
    {
        /// <summary>
        /// Gets or sets the activation key.
        /// </summary>
        /// <value>The activation key.</value>
        public string ActivationKey { get; set; }

        /// <summary>
        /// Gets or sets the name of the machine.
        /// </summary>
        /// <value>The name of the machine.</value>
        public string MachineName { get; set; }
        /// <summary>
        /// Gets or sets the operating system.
        /// </summary>
        /// <value>The operating system.</value>
        public string OperatingSystem { get; set; }
        /// <summary>
        /// Gets or sets the major product version.
        /// </summary>
        /// <value>The major product version.</value>
        public string MajorProductVersion { get; set; }
        /// <summary>
        /// Gets or sets the full version number.
        /// </summary>
        /// <value>The full version number.</value>
        public string FullVersionNumber { get; set; }
        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets the JSON data.
        /// </summary>
        /// <value>The JSON data.</value>
        public string JsonData
        {
            // Serialized by runtime type on every read, so values set after construction are
            // included. LicenseServiceProxy posts this string unchanged as the request body.
            get { return JSONHelper.Serialize<LicenseActivationRequest>(this); }
        }
    }
}
