// Calls the three LicenseServiceProxy methods against the server named on the command line
// (host:port, e.g. 127.0.0.1:8123 for the stand-in in stubs/LicenseServer) and prints each result.
namespace LicenseExample
{
    using System;
    using LicenseLibrary;
    using LicenseLibrary.DTO;

    /// <summary>
    /// The licence client example.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args">The server name (host:port).</param>
        public static void Main(string[] args)
        {
            // At least one argument is required: with none, args[0] throws
            // IndexOutOfRangeException before any request is sent.
            LicenseServiceProxy proxy = new LicenseServiceProxy(args[0]);

            LicenseActivationRequest activation = new LicenseActivationRequest();
            activation.ActivationKey = "EXAMPLE-KEY";
            // Machine name and OS text come from the process's environment, so the activation
            // describes the host the example runs on.
            activation.MachineName = Environment.MachineName;
            activation.OperatingSystem = Environment.OSVersion.ToString();
            activation.ProductName = "Example Product";
            activation.MajorProductVersion = "1";
            activation.FullVersionNumber = "1.0.0.0";
            LicenseActivationResponse activated = proxy.ActivateLicense(activation);
            // A null ErrorString or ResultDescription prints as empty text in the composite
            // format.
            Console.WriteLine("ActivateLicense: SuccessfulActivation={0}, {1}, error: {2}",
                activated.SuccessfulActivation, activated.ResultDescription, activated.ErrorString);

            // This request does not use the activation response, so it is sent whatever the
            // activation returned.
            CheckForUpdateRequest update = new CheckForUpdateRequest();
            update.ProductName = "Example Product";
            // Same version string as the activation's FullVersionNumber, so both requests describe
            // one product release.
            update.FullVersion = "1.0.0.0";
            CheckForUpdateResponse checkedUpdate = proxy.CheckForUpdate(update);
            Console.WriteLine("CheckForUpdate: HasError={0}, error: {1}, UpdateAvailability={2}",
                checkedUpdate.HasError, checkedUpdate.ErrorString, checkedUpdate.UpdateAvailability);

            CreatePendingLicenseRequest pending = new CreatePendingLicenseRequest();
            pending.CompanyName = "Example Company";
            pending.Email = "someone@example.com";
            // Product and MajorVersion repeat the activation's ProductName and MajorProductVersion
            // values.
            pending.Product = "Example Product";
            pending.MajorVersion = "1";
            CreatePendingLicenseResponse created = proxy.CreatePendingLicense(pending);
            Console.WriteLine("CreatePendingLicense: PendingLicenseCreated={0}, message: {1}, error: {2}",
                created.PendingLicenseCreated, created.ResultMessage, created.ErrorString);
        }
    }
}
