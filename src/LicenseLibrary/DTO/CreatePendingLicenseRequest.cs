namespace LicenseLibrary.DTO
{
    using System;
    using System.Data.Common;
    using LicenseLibrary;

    /// <summary>
    /// Request object for the CreatePendingLicense proxy method
    /// </summary>
    public class CreatePendingLicenseRequest 
    {
        /// <summary>
        /// Gets or sets the name of the client company.
        /// </summary>
        /// <value>The company name.</value>
        public string CompanyName { get; set; }
        /// <summary>
        /// Gets or sets the product full name. EX: Awesome Product
        /// </summary>
        /// <value>The product.</value>
        public string Product { get; set; }
        /// <summary>
        /// Gets or sets the product Major version. EX: 1
        /// </summary>
        /// <value>The major version.</value>
        public string MajorVersion { get; set; }
        /// <summary>
        /// Gets or sets the purchase date.
        /// </summary>
        /// <value>The purchase date.</value>
        public DateTime PurchaseDate { get; set; }

        /// <summary>
        /// Gets or sets the name of the IXNETO sales rep/employee.
        /// </summary>
        /// <value>The name of the IXNETO user.</value>
        public string IXNETOUserName { get; set; }
        /// <summary>
        /// Gets or sets the email address of the client.
        /// </summary>
        /// <value>The email.</value>
        public string Email { get; set; }
        /// <summary>
        /// Gets or sets the primary contact at the client company.
        /// </summary>
        /// <value>The contact.</value>
        public string Contact { get; set; }
        /// <summary>
        /// Gets or sets the city for the client company.
        /// </summary>
        /// <value>The city.</value>
        public string City { get; set; }
        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        public string State { get; set; }
        /// <summary>
        /// Gets or sets the country.
        /// </summary>
        /// <value>The country.</value>
        public string Country { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreatePendingLicenseRequest"/> class.
        /// </summary>
        public CreatePendingLicenseRequest()
        {
            // always set this to now
            PurchaseDate = DateTime.Now;
        }

        /// <summary>
        /// Gets the JSON data equivalent of this instance.
        /// </summary>
        /// <value>The json data.</value>
        public string JsonData
        {
            // Serialized on every read. PurchaseDate still holds the local DateTime.Now taken in
            // the constructor, not UTC, so the value sent depends on the client's clock and time
            // zone unless the caller assigns it. LicenseServiceProxy posts this string as the
            // request body.
            get { return LicenseLibrary.JSONHelper.Serialize<CreatePendingLicenseRequest>(this); }
        }
    }
}
