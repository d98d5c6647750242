namespace LicenseLibrary.DTO
{
    /// <summary>
    /// Returns a message from the according to the availability of an update.
    /// </summary>
    public class CheckForUpdateResponse : LicenseServiceResponseBase
    {
        /// <summary>
        /// Holds the backing field for the update availability property
        /// </summary>
        private UpdateAvailability _updateAvailability;

        /// <summary>
        /// Gets or sets the update availability.
        /// </summary>
        /// <value>The update availability.</value>
        public UpdateAvailability UpdateAvailability
        {
            get
            {
                return _updateAvailability;
            }
            // Setting availability also overwrites ResultMessage with the enum's name, replacing
            // any message set earlier through SetMessage.
            set
            {
                _updateAvailability = value;
                this.SetMessage(_updateAvailability.ToString());
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckForUpdateResponse"/> class.
        /// </summary>
        public CheckForUpdateResponse()
            : base()
        {
            // Assigned through the setter so that ResultMessage starts as the name of Unknown
            // rather than null.
            this.UpdateAvailability = UpdateAvailability.Unknown;
        }

		/// <summary>
		/// Converts to json.
		/// </summary>
		/// <returns></returns>
		public override string ToJson()
		{
			return JSONHelper.Serialize<CheckForUpdateResponse>(this);
		}
    }
}
