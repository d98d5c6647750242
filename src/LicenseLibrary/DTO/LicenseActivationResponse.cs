namespace LicenseLibrary.DTO
{
    /// <summary>
    /// Maps activation results to their descriptions.
    /// </summary>
    public static class DescriptionLookup
    {
        /// <summary>
        /// Keys are boxed values from two enum types. Boxed enums compare by type and value, so the
        /// None of each enum is a separate entry even if their numbers match.
        /// </summary>
        static System.Collections.Generic.Dictionary<object, string> Messages;
        /// <summary>
        /// Initializes the <see cref="DescriptionLookup"/> class.
        /// </summary>
        static DescriptionLookup()
        {
            Messages = new System.Collections.Generic.Dictionary<object, string>();

            // Activation failures
            Messages.Add(ActivationFailureReasons.None, "");
            // Add throws on a duplicate key, so each enum value can be registered only once.
            Messages.Add(ActivationFailureReasons.Already_In_Use, 
                "License can not be activated for this machine because it is already in use");
            Messages.Add(ActivationFailureReasons.Key_For_Different_Version, 
                "This key is for a different version of this product");
            Messages.Add(ActivationFailureReasons.Invalid_License_Key, "The license key is invalid");
            Messages.Add(ActivationFailureReasons.Server_Error, "The server could not respond");

            // Successful activations
            Messages.Add(ActivationSuccessMessages.None, "");
            Messages.Add(ActivationSuccessMessages.Already_Activated, "License has already been activated");
            Messages.Add(ActivationSuccessMessages.New_Activation, "Successful new activation");
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public static string GetDescription<T>(T key)
        {
            // A value not registered in the static constructor throws KeyNotFoundException. Adding
            // an enum member therefore also needs an entry here.
            return Messages[key];
        }
    }

    /// <summary>
    /// Response object for the ActivateLicense proxy method.
    /// </summary>
    public class LicenseActivationResponse : LicenseServiceResponseBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether the activation request was successful.
        /// </summary>
        /// <value><c>true</c> if [successful activation]; otherwise, <c>false</c>.</value>
        public bool SuccessfulActivation { get; set; }

        /// <summary>
        /// Gets or sets the update availability for the product provided.
        /// </summary>
        /// <value>The update availability.</value>
        public UpdateAvailability UpdateAvailability { get; set; }

        /// <summary>
        /// Gets or sets the failure reason.
        /// </summary>
        /// <value>
        /// The failure reason.
        /// </value>
        public ActivationFailureReasons FailureReason { get; set; }

        /// <summary>
        /// Gets or sets the success message.
        /// </summary>
        /// <value>
        /// The success message.
        /// </value>
        public ActivationSuccessMessages SuccessMessage { get; set; }

        /// <summary>
        /// Gets the result description.
        /// </summary>
        /// <value>
        /// The result description.
        /// </value>
        public string ResultDescription
        {
            get
            {
                // The enum that is looked up depends on SuccessfulActivation. SetSuccess and
                // SetFailed keep the flag and the matching enum in step.
                if (this.SuccessfulActivation)
                {
                    return DescriptionLookup.GetDescription<ActivationSuccessMessages>(this.SuccessMessage);
                }
                return DescriptionLookup.GetDescription<ActivationFailureReasons>(this.FailureReason);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseActivationResponse"/> class.
        /// </summary>
        public LicenseActivationResponse() :
            base()
        {
            // Only UpdateAvailability gets an explicit start value; FailureReason and
            // SuccessMessage begin at their enums' defaults.
            this.UpdateAvailability = LicenseLibrary.DTO.UpdateAvailability.Unknown;
        }

        /// <summary>
        /// Sets the activation as failed.
        /// </summary>
        /// <param name="reason">The reason.</param>
        public void SetFailed(ActivationFailureReasons reason)
        {
            // The success side is reset to None so a failed response never carries a leftover
            // success message.
            this.SuccessfulActivation = false;
            this.SuccessMessage = ActivationSuccessMessages.None;
            this.FailureReason = reason;
        }

        /// <summary>
        /// Sets the activation as successful.
        /// </summary>
        /// <param name="messages">The messages.</param>
        public void SetSuccess(ActivationSuccessMessages messages)
        {
            // The failure side is reset to None so a successful response never carries a leftover
            // failure reason.
            this.SuccessfulActivation = true;
            this.FailureReason = ActivationFailureReasons.None;
            this.SuccessMessage = messages;
        }

		/// <summary>
		/// Converts to json.
		/// </summary>
		/// <returns></returns>
		public override string ToJson()
		{
			// Written with DataContractJsonSerializer by runtime type. Get-only members such as
			// ResultDescription and HasError are computed from the other fields.
			return LicenseLibrary.JSONHelper.Serialize<LicenseActivationResponse>(this);
		}
    }
}
