// A stand-in for the licence server, which can't be had here. It listens on 127.0.0.1 at the port
// given as its first argument, serves the three POST calls that LicenseServiceProxy makes and
// always refuses: no activation, no pending licence, an error for the update check.
namespace LicenseServer
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using LicenseLibrary;
    using LicenseLibrary.DTO;

    /// <summary>
    /// The stand-in licence server.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts the server on the given port and runs until killed.
        /// </summary>
        /// <param name="args">The port.</param>
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Start(port);
            Console.WriteLine("listening on http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts serving on http://127.0.0.1:port/ in the background.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>The listener; stop it to end serving.</returns>
        public static HttpListener Start(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Thread thread = new Thread(() => Serve(listener));
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            LicenseServiceResponseBase answer;
            if (context.Request.HttpMethod != "POST")
            {
                answer = null;
            }
            else if (path == "/LicenseService.svc/activation2")
            {
                JSONHelper.Deserialize<LicenseActivationRequest>(body);
                LicenseActivationResponse activation = new LicenseActivationResponse();
                activation.SetFailed(ActivationFailureReasons.Invalid_License_Key);
                answer = activation;
            }
            else if (path == "/LicenseService.svc/checkupdate2")
            {
                JSONHelper.Deserialize<CheckForUpdateRequest>(body);
                answer = new CheckForUpdateResponse();
                answer.SetError("No update information: this is a stand-in licence server");
            }
            else if (path == "/LicenseService.svc/createpending2")
            {
                JSONHelper.Deserialize<CreatePendingLicenseRequest>(body);
                answer = new CreatePendingLicenseResponse();
                answer.SetMessage("No pending licence: this is a stand-in licence server");
            }
            else
            {
                answer = null;
            }

            if (answer == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] data = Encoding.UTF8.GetBytes(answer.ToJson());
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
