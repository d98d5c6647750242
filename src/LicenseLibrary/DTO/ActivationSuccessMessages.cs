namespace LicenseLibrary.DTO
{
    /// <summary>
    /// How a licence activation succeeded.
    /// </summary>
    public enum ActivationSuccessMessages
    {
        None,
        Already_Activated,
        New_Activation
    }
}
