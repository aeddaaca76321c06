/*
 * Posts the machine's hardware and OS description, with the static client from ClientCounter, to
 * the statistics server on a background thread. SendSpecifications checks IsEnabled and starts the
 * thread; the worker builds the endpoint from the host part of GlobalOptions.URL, fills a
 * CompSpecificationsRequest from CompSpecificationsHelper and sends it with the ApiToken header.
 * Errors on either thread are not thrown but stored in ClientCounter.LastException, so if
 * GlobalOptions is not set first, the send ends there.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace StatisticsCollectionSystemClient
{
    public class CompSpecificationsRequest
    {
        public Client Client { get; set; }
        public ComputerSpecifications ComputerSpecifications { get; set; }
    }
    public class ComputerSpecifications
    {
        public SpecificationsOfCPU SpecificationsOfCPU { get; set; } = new SpecificationsOfCPU();
        /// <summary>
        /// Nullable, so a value left unset serializes as null instead of 0.
        /// </summary>
        public int? AmountOfRamInGB { get; set; }
        public SpecificationsOfSystemDisk SpecificationsOfSystemDisk { get; set; } = new SpecificationsOfSystemDisk();
        public string OperatingSystemName { get; set; }
        public string ComputerName { get; set; }
    }
    public class SpecificationsOfCPU
    {
        public int? CountOfCores { get; set; }
        public int? CountOfThreads { get; set; }
        public string ClockInGHz { get; set; }
    }
    public class SpecificationsOfSystemDisk
    {
        public int? TotalCapacityInGB { get; set; }
        public int? FreeSpaceInGB { get; set; }
    }

    public static class CompSpecificationsSender
    {
        public static void SendSpecifications()
        {
            try
            {
                // Returning before the thread is created means no hardware query runs while
                // sending is disabled.
                if (ClientCounter.IsEnabled == false) return;
                //запускаем поток
                new Thread(SendSpecificationsInternal).Start();
            }
            catch (Exception exc)
            {
                ClientCounter.LastException = exc;
            }
        }
        private static void SendSpecificationsInternal()
        {
            try
            {
                // GetLeftPart(Authority) keeps only scheme, host and port, so a configured path
                // such as /api/Counters is dropped and the relative path below takes its place.
                string urlOnly = new Uri(ClientCounter.GlobalOptions.URL).GetLeftPart(UriPartial.Authority);
                Uri uriForRequest = new Uri(new Uri(urlOnly), "api/CompSpecifications/PutSpecifications");
                CompSpecificationsRequest request = new CompSpecificationsRequest();
                // Always built from the static ClientCounter fields as they stand when the worker
                // runs, not from any per-request client.
                request.Client = new Client(ClientCounter.ClientName, ClientCounter.ClientOGRN, ClientCounter.ClientKPP);
                request.ComputerSpecifications = CompSpecificationsHelper.GetComputerSpecifications();
                string jsonRequest = JsonConvert.SerializeObject(request);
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
                        // The body is read but not used; a non-success status makes GetResponse
                        // throw a WebException, which ends up in LastException.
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
