namespace LicenseLibrary
{
    using System;
    using System.Data.Common;
    using System.IO;
    using System.Net;
    using System.Text;
    using LicenseLibrary.DTO;

    /// <summary>
    /// Proxies calls from the client to the server and allows us to
    /// fabricate response messages.
    /// </summary>
    public class LicenseServiceProxy
    {
        private string licenseServerName;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseServiceProxy"/> class.
        /// </summary>
        /// <param name="serverName">The name of the server.</param>
        public LicenseServiceProxy(string serverName)
        {
            this.licenseServerName = serverName;
        }

        /// <summary>
        /// Activates a provided license
        /// </summary>
        /// <param name="activationRequest"></param>
        /// <returns></returns>
        public LicenseActivationResponse ActivateLicense(LicenseActivationRequest activationRequest)
        {
            string serviceUrl = string.Format("http://{0}/LicenseService.svc/activation2", licenseServerName);
            var resp = PostToService<LicenseActivationResponse>(serviceUrl, activationRequest.JsonData);
            return resp;
        }

        /// <summary>
        /// Checks for an update of the given product.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public CheckForUpdateResponse CheckForUpdate(CheckForUpdateRequest request)
        {
            string serviceUrl = string.Format("http://{0}/LicenseService.svc/checkupdate2", licenseServerName);
            var resp = PostToService<CheckForUpdateResponse>(serviceUrl, request.JsonData);
            return resp;
        }

        /// <summary>
        /// Creates a pending license based on the given client information.
        /// </summary>
        /// <param name="createRequest">The create request.</param>
        /// <returns></returns>
        public CreatePendingLicenseResponse CreatePendingLicense(CreatePendingLicenseRequest createRequest)
        {
            string serviceUrl = string.Format("http://{0}/LicenseService.svc/createpending2", licenseServerName);
            var resp = PostToService<CreatePendingLicenseResponse>(serviceUrl, createRequest.JsonData);
            return resp;
        }

        /// <summary>
        /// Only WebException becomes an error response. Other failures, such as a reply body that
        /// cannot be deserialized, propagate to the caller.
        /// </summary>
        T PostToService<T>(string url, string jsonData, string method = "POST")
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = method;
                webRequest.ContentType = "application/json; charset=utf-8";
                // 120000 ms is two minutes, applied to getting the request stream and the
                // response.
                webRequest.Timeout = 120000;

                // UTF8 bytes
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(jsonData);

                // The length is the UTF-8 byte count, not the string length; "é" is 1 char but 2
                // bytes.
                webRequest.ContentLength = byteData.LongLength;

                // Write the post data to the output stream
                using (Stream sw = webRequest.GetRequestStream())
                {
                    sw.Write(byteData, 0, byteData.Length);
                    sw.Flush();
                }

                // GetResponse also throws WebException for error status codes, so such replies go
                // to the catch and are not deserialized.
                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {

                    string resultData;
                    Stream stream = webResponse.GetResponseStream();
                    // StreamReader reads UTF-8 by default, with BOM detection, regardless of the
                    // response's declared charset.
                    resultData = new StreamReader(stream).ReadToEnd();

                    return LicenseLibrary.JSONHelper.Deserialize<T>(resultData);

                }

            }
            catch (WebException ex)
            {
                // probably service is not available
                dynamic message = Activator.CreateInstance<T>();
                // Dispatched at run time, so T must have a public parameterless constructor and a
                // SetError(Exception) method, or a RuntimeBinderException is thrown. Other fields
                // keep the values set by T's constructor.
                message.SetError(ex);

                return message;
            }
        }
    }
}
