namespace LicenseLibrary.DTO
{
    /// <summary>
    /// Why a licence activation failed.
    /// </summary>
    public enum ActivationFailureReasons
    {
        None,
        Already_In_Use,
        Key_For_Different_Version,
        Invalid_License_Key,
        Server_Error
    }
}
