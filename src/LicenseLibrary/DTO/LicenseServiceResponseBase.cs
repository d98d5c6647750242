namespace LicenseLibrary.DTO
{
    using System;

    /// <summary>
    /// Base class for responses of the license service.
    /// </summary>
    public abstract class LicenseServiceResponseBase
    {
        /// <summary>
        /// Gets or sets the result message.
        /// </summary>
        /// <value>The result message.</value>
        public string ResultMessage { get; set; }
        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>The error.</value>
        public string ErrorString { get; set; }
        /// <summary>
        /// Gets a value indicating whether this instance has error.
        /// </summary>
        /// <value><c>true</c> if this instance has error; otherwise, <c>false</c>.</value>
        public bool HasError
        {
            get
            {
                // An empty ErrorString counts as no error, so SetError("") or SetError(null)
                // clears the error state.
                return !string.IsNullOrEmpty(ErrorString);
            }
        }
        /// <summary>
        /// Sets the error.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public void SetError(Exception ex)
        {
            // ex must not be null. Only the message is kept, not the exception type or stack
            // trace.
            SetError(ex.Message);
        }
        /// <summary>
        /// Sets the error.
        /// </summary>
        /// <param name="error">The error.</param>
        public void SetError(string error)
        {
            // This error string alone decides HasError.
            this.ErrorString = error;
        }
        /// <summary>
        /// Sets the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void SetMessage(string message)
        {
            this.ResultMessage = message;
        }

        /// <summary>
        /// Converts to json.
        /// </summary>
        /// <returns></returns>
        public abstract string ToJson();
    }
}
