/*
 * Sends one GET with a ten-second timeout and sorts the outcome into a status. A successful
 * response returns its body. A WebException becomes NoConnection when no HTTP response came back,
 * Unauthorized for 401 and Error for any other status, each with the exception message. Other
 * exception types are not caught.
 */
using System;
using System.IO;
using System.Net;

namespace Fenvovan.LORRERIX.Installers.Common
{
    /// <summary>
    /// A plain HTTP client for the Fenvovan web services.
    /// </summary>
    public static class RestClient
    {
        public enum ConnectivityStatus
        {
            OK,
            Unauthorized,
            NoConnection,
            Error
        }

        /// <summary>
        /// GETs the address: the status, with the body when it is OK.
        /// </summary>
        public static Tuple<ConnectivityStatus, string> Get(string url)
        {
            try
            {
                var request = WebRequest.Create(url);
                request.Timeout = 10000;
                // GetResponse throws WebException for non-success HTTP statuses, so status codes
                // are inspected only in the catch.
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return Tuple.Create(ConnectivityStatus.OK, reader.ReadToEnd());
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    return Tuple.Create(ConnectivityStatus.NoConnection, e.Message);
                }

                var status = response.StatusCode == HttpStatusCode.Unauthorized ? ConnectivityStatus.Unauthorized : ConnectivityStatus.Error;
                return Tuple.Create(status, e.Message);
            }
        }
    }
}
