namespace Devart.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using LicenseLibrary;
    using LicenseLibrary.DTO;
    using Xunit;

    /// <summary>
    /// Runs the stand-in licence server (stubs/LicenseServer) on a free local port.
    /// </summary>
    public class LicenseServerFixture : IDisposable
    {
        /// <summary>
        /// The listener that Start returns is kept so that Dispose can close it and free the port
        /// after the test class.
        /// </summary>
        readonly HttpListener listener;

        /// <summary>
        /// Gets the server name to give LicenseServiceProxy.
        /// </summary>
        public string ServerName { get; private set; }

        /// <summary>
        /// Starts the stand-in.
        /// </summary>
        public LicenseServerFixture()
        {
            int port = LicenseServiceTests.FreePort();
            listener = LicenseServer.Program.Start(port);
            // The proxy takes a host:port name, not a URL.
            ServerName = "127.0.0.1:" + port;
        }

        /// <summary>
        /// Stops the stand-in.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Jobs L1-L5 of LicenseLibrary.
    /// </summary>
    public class LicenseServiceTests : IClassFixture<LicenseServerFixture>
    {
        readonly LicenseServiceProxy proxy;

        /// <summary>
        /// Points a proxy at the stand-in.
        /// </summary>
        /// <param name="server">The running stand-in.</param>
        public LicenseServiceTests(LicenseServerFixture server)
        {
            proxy = new LicenseServiceProxy(server.ServerName);
        }

        /// <summary>
        /// Gets a local port where nothing listens.
        /// </summary>
        /// <returns>The port.</returns>
        internal static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port. The probe is stopped
            // before the port is returned, so at that point nothing is listening on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void L1_ActivationIsRefused()
        {
            LicenseActivationRequest request = new LicenseActivationRequest();
            request.ActivationKey = "KEY";
            request.MachineName = "M";
            request.ProductName = "P";
            request.MajorProductVersion = "5";
            request.FullVersionNumber = "5.50.228.0";
            LicenseActivationResponse response = proxy.ActivateLicense(request);
            // The request reaches the server without a transport error, and the error string
            // becomes the assert message if it does not. The server answers with a refusal:
            // Invalid_License_Key and its text.
            Assert.False(response.HasError, response.ErrorString);
            Assert.False(response.SuccessfulActivation);
            Assert.Equal(ActivationFailureReasons.Invalid_License_Key, response.FailureReason);
            Assert.Equal("The license key is invalid", response.ResultDescription);
        }

        [Fact]
        public void L2_UpdateCheckAnswers()
        {
            CheckForUpdateRequest request = new CheckForUpdateRequest();
            request.ProductName = "P";
            request.FullVersion = "5.50.228.0";
            CheckForUpdateResponse response = proxy.CheckForUpdate(request);
            // The update check comes back as an error in the response, not as an exception, and
            // the availability stays Unknown.
            Assert.True(response.HasError);
            Assert.Contains("stand-in", response.ErrorString);
            Assert.Equal(UpdateAvailability.Unknown, response.UpdateAvailability);
        }

        [Fact]
        public void L3_PendingLicenceIsRefused()
        {
            CreatePendingLicenseRequest request = new CreatePendingLicenseRequest();
            request.CompanyName = "C";
            request.Email = "e@x";
            request.Product = "P";
            request.MajorVersion = "5";
            CreatePendingLicenseResponse response = proxy.CreatePendingLicense(request);
            // The call goes through, but no pending licence is made and no activation key is
            // returned.
            Assert.False(response.HasError, response.ErrorString);
            Assert.False(response.PendingLicenseCreated);
            Assert.Null(response.PendingActivationKey);
        }

        [Fact]
        public void L4_UnreachableServiceGivesError()
        {
            // A port that FreePort has just released has no listener, so the connection is
            // refused.
            LicenseServiceProxy nowhere = new LicenseServiceProxy("127.0.0.1:" + FreePort());
            LicenseActivationResponse response = nowhere.ActivateLicense(new LicenseActivationRequest());
            // An unreachable service gives an error in the response, with a non-blank message,
            // instead of throwing. The activation counts as unsuccessful.
            Assert.True(response.HasError);
            Assert.False(string.IsNullOrWhiteSpace(response.ErrorString));
            Assert.False(response.SuccessfulActivation);
        }

        [Fact]
        public void L5_JsonRoundTrips()
        {
            LicenseActivationResponse response = new LicenseActivationResponse();
            response.SetSuccess(ActivationSuccessMessages.New_Activation);
            response.SetMessage("hello");
            LicenseActivationResponse back = JSONHelper.Deserialize<LicenseActivationResponse>(response.ToJson());
            Assert.True(back.SuccessfulActivation);
            Assert.Equal(ActivationSuccessMessages.New_Activation, back.SuccessMessage);
            Assert.Equal("hello", back.ResultMessage);
            // Serializing the deserialized copy must give exactly the same JSON text, so no field
            // is lost, renamed or reordered on the way through.
            Assert.Equal(response.ToJson(), JSONHelper.Serialize(back));
        }
    }
}
