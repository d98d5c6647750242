namespace LicenseLibrary.DTO
{
    /// <summary>
    /// Whether an update of the product is available.
    /// </summary>
    public enum UpdateAvailability
    {
        Unknown
    }
}
