namespace LicenseLibrary.DTO
{
    /// <summary>
    /// Response object for the CreatePendingLicense proxy method.
    /// </summary>
    public class CreatePendingLicenseResponse : LicenseServiceResponseBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether [pending license created].
        /// </summary>
        /// <value><c>true</c> if [pending license created]; otherwise, <c>false</c>.</value>
        public bool PendingLicenseCreated { get; set; }
        /// <summary>
        /// Gets or sets the pending activation key.
        /// </summary>
        /// <value>The pending activation key.</value>
        public string PendingActivationKey { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreatePendingLicenseResponse"/> class.
        /// </summary>
        public CreatePendingLicenseResponse()
        {
            // Constructed responses, including the error response that LicenseServiceProxy builds
            // when the request fails, report no pending license.
            this.PendingLicenseCreated = false;
        }

        /// <summary>
        /// Sets the pending activation key.
        /// </summary>
        /// <param name="key">The key.</param>
        public void SetPendingActivationKey(string key)
        {
            // Equivalent to assigning the public PendingActivationKey property directly.
            this.PendingActivationKey = key;
        }

		/// <summary>
		/// Converts to json.
		/// </summary>
		/// <returns></returns>
		public override string ToJson()
		{
			return JSONHelper.Serialize<CreatePendingLicenseResponse>(this);
		}
    }
}
