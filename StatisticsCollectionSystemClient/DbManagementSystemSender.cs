/*
 * Sends a description of a database server and its database, with the static client and product
 * from ClientCounter, to the statistics server. SendDbManagementSystemInfo captures those fields
 * on the calling thread into a DbManagementSystemRequest and hands it to a new thread, which
 * builds the endpoint from the host of GlobalOptions.URL and posts the JSON with the ApiToken
 * header. Errors are stored in ClientCounter.LastException instead of thrown.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace StatisticsCollectionSystemClient
{
    /// <summary>
    /// Only serialized, never read back; its property names are the JSON keys of the POST body.
    /// </summary>
    class DbManagementSystemRequest
    {
        public Client Client { get; set; }
        public Product Product { get; set; }
        public string IP { get; set; }
        public string Type { get; set; }
        public string VersionOfManagementSystem { get; set; }
        public string RedactionOfManagementSystem { get; set; }
        public string VersionOfDatabase { get; set; }
        /// <summary>
        /// Nullable, so an unknown size is sent as null rather than 0.
        /// </summary>
        public float? SizeOfDatabase { get; set; }
    }
    public static class DbManagementSystemSender
    {
        public static void SendDbManagementSystemInfo(string ip, string dbmsType, string dbmsVersion, string dbmsRedaction, string dbVersion, float? dbSizeInGB)
        {
            try
            {
                if (ClientCounter.IsEnabled == false) return;

                // Built on the calling thread, so later SetClient or SetProduct calls do not
                // change this request, whereas GlobalOptions is read only when the worker runs.
                DbManagementSystemRequest requestObject = new DbManagementSystemRequest { Client = new Client(ClientCounter.ClientName, ClientCounter.ClientOGRN, ClientCounter.ClientKPP),
                Product = new Product(ClientCounter.ProductName, ClientCounter.ProductVersion), IP = ip, Type = dbmsType, VersionOfManagementSystem = dbmsVersion, RedactionOfManagementSystem = dbmsRedaction,
                VersionOfDatabase = dbVersion, SizeOfDatabase = dbSizeInGB};
                //запускаем поток
                new Thread(SendDbManagementSystemInfoInternal).Start(requestObject);
            }
            catch (Exception exc)
            {
                ClientCounter.LastException = exc;
            }
        }

        private static void SendDbManagementSystemInfoInternal(object requestObject)
        {
            try
            {
                string urlOnly = new Uri(ClientCounter.GlobalOptions.URL).GetLeftPart(UriPartial.Authority);
                // The relative path replaces whatever path GlobalOptions.URL had, keeping only its
                // scheme, host and port.
                Uri uriForRequest = new Uri(new Uri(urlOnly), "api/DbManagementSys/PutDbManagementSystem");
                string jsonRequest = JsonConvert.SerializeObject(requestObject);
                WebRequest webRequest = WebRequest.Create(uriForRequest);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                webRequest.Headers.Add("ApiToken", ClientCounter.GlobalOptions.Token);
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(jsonRequest);
                }
                using (var httpResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string jsonPostResponse = streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception exc)
            {
                ClientCounter.LastException = exc;
            }
        }
    }
}
