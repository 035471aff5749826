/*
 * Answers command-line requests for Azure Monitor data and relays the results to a central server
 * through the ReqRespDNClient request API. There are four public handlers: metric values, metric
 * definitions with their dimension values, the resource list for a set of credentials, and a
 * credential check; each returns 0 or 1 as its exit code. The credential check and the two
 * handlers that call the management REST endpoints get a bearer token from GetAccessToken. When
 * those handlers finish normally they hand the token back with ReturnAccessToken into a static
 * pool keyed by tenant and client, so later calls can reuse it. Most results and errors go out as
 * RID_DATA_EXCHANGE_PUT requests whose DATA element holds either an XMLArchive or the plain error
 * text, addressed to a DEXID supplied by the caller.
 */
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources;
using CommandLine.Utility;
using ReqRespDNClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Azure.ResourceManager.Resources.Models;
using Azure.ResourceManager.Models;
using System.Runtime.CompilerServices;


namespace PelleRa
{
    /// <summary>
    /// Has only static members, and the token pool is its one piece of shared state. The handlers
    /// are independent entry points with no required call order between them.
    /// </summary>
    class AzureQuery
    {
        const int RID_DATA_EXCHANGE_PUT = 34; //	This requests that the sender attaches the additional data to other data being send over the network for the purpose of monitoring the system, but it doesn't persist on the central server: <RID=34><DATAKEY>xyz</DATAKEY><DATADEXID>##</DATADEXID><SAVE>name</SAVE><SAVE>name</SAVE><SAVE>name</SAVE>...</RID>
        const int RID_DATA_EXCHANGE_GET = 35; //	Request data to be returned on the 976 "MONITOR CONTEXT RETURN" to the device: <RID=35><DATADEXID>ID of device</DATADEXID><RET>name</RET><RET>name</RET>...</RID>

        /// <summary>
        /// Pool of access tokens per TokenMapKey value (tenant|client). GetAccessToken removes
        /// tokens from the front of a list and ReturnAccessToken appends to the end, so each list
        /// works as a queue. Every access is made under a lock on this dictionary.
        /// </summary>
        private static Dictionary<string, List<AccessToken>> sTokenList = new Dictionary<string, List<AccessToken>>();

        //this function is launched via command line, dex--GET_AZURE_METRIC_VALUES
        public static uint HandleGetMetricValues(Arguments cmdLine, bool bDebugging)
        {
            // DEXIDIN is sent as the DEXID of the fetch request below. errMsg is reused: first as
            // the reply buffer of SendRequest, later as the single error text sent back.
            string reqDexID = cmdLine["DEXIDIN"], errMsg = "";

            ReqRespDNClient.Request req = new Request();
            ReqRespDNClient.Request.rrCode code = Request.rrCode.S_SUCCESS;
            // Collected results, mapping a metric name (or name(dimension)) to the text of its
            // last value. It is written as the vals entry of the reply only when errMsg stays
            // empty.
            Dictionary<string, string> valDict = new Dictionary<string, string>();
            // replyDexID stays empty unless the fetched archive parses. An empty one at the end
            // means no reply is sent and the method returns 1.
            string allErrMsgs = "", replyDexID = "";

            // On success, SendRequest leaves the returned archive XML in errMsg. A false result
            // means the request itself failed, and the method falls through to logging and
            // returning 1, because no reply address is known yet.
            if (req.SendRequest(RID_DATA_EXCHANGE_GET, String.Format("<DEXID>{0}</DEXID>", reqDexID), ref errMsg, ref code, true, "HandleGetMetricValues"))
            {
                XMLArchive archive = new XMLArchive(eXMLArchiveMode.xamREAD);

                if (archive.SetXML(errMsg))
                {
                    errMsg = "";  // it held the fetched archive
                    string tenantID = "", clientID = "", clientSecret = "", resID = "";
                    List<AzureMetricValReq> metricReqs = new List<AzureMetricValReq>();

                    // Missing fields default to empty strings, which reach GetAccessToken and the
                    // request URL unchanged.
                    archive.ReadFromArchive("TENANTID", ref tenantID, "");
                    archive.ReadFromArchive("CLIENTID", ref clientID, "");
                    archive.ReadFromArchive("CLIENTSECRET", ref clientSecret, "");
                    archive.ReadFromArchive("RESID", ref resID, "");

                    uint counterCount = 0;

                    // The loop reads the CNTR, PER and DIM fields once per counter. With
                    // COUNTERS-COUNT absent the count is 0 and no metrics are requested.
                    archive.ReadFromArchive("COUNTERS-COUNT", ref counterCount, 0);
                    for ( uint i = 0; i < counterCount; i++ )
                    {
                        AzureMetricValReq metricReq = new AzureMetricValReq();

                        archive.ReadFromArchive("CNTR", ref metricReq.counter, "");
                        archive.ReadFromArchive("PER", ref metricReq.smallestTimeVal, "");
                        archive.ReadFromArchive("DIM", ref metricReq.dimension, "");

                        metricReqs.Add(metricReq);
                    }

                    // RETDEXID addresses the reply; only when it is non-empty does the method send
                    // anything back and return 0.
                    archive.ReadFromArchive("RETDEXID", ref replyDexID, "");

                    ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("Starting to get Azure values from resource {0}", resID));
                    // Any credential failure leaves text in allErrMsgs. No metrics request is then
                    // made, and that text becomes the reply's ERR.
                    AccessToken token = GetAccessToken(tenantID, clientID, clientSecret, ref allErrMsgs);
                    if (allErrMsgs.Length == 0)
                    {
                        // Requests are grouped by interval and dimension, because one metrics call
                        // takes one interval and one filter. For example, counters A and B with
                        // PT1M and no dimension share the key "PT1M-". Counter C with PT5M and
                        // VMName=vm1 gets "PT5M-VMName=vm1", so two calls are made.
                        Dictionary<string, List<AzureMetricValReq>> categorizedList = new Dictionary<string, List<AzureMetricValReq>>();

                        foreach (AzureMetricValReq metricReq in metricReqs)
                        {
                            string smallestTimeVal = metricReq.smallestTimeVal;
                            string key = String.Format("{0}-{1}", smallestTimeVal, metricReq.dimension);
                            if (categorizedList.ContainsKey(key))
                            {
                                //same dimension, different counters
                                categorizedList[key].Add(metricReq);
                            }
                            else
                            {
                                List<AzureMetricValReq> metricReqByList = new List<AzureMetricValReq>();
                                metricReqByList.Add(metricReq);
                                categorizedList.Add(key, metricReqByList);
                            }
                        }

                        // Initialize the client.
                        using (HttpClient httpGetValues = new HttpClient())
                        {
                            httpGetValues.DefaultRequestHeaders.AcceptLanguage.Clear();
                            httpGetValues.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en"));
                            // The token is set once in the client's default headers, so every call
                            // in the loop below carries it.
                            httpGetValues.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);

                            //for now, this can only have one per for each call
                            foreach (string key in categorizedList.Keys)
                            {
                                List<AzureMetricValReq> metricReqsByList = categorizedList[key];
                                string smallestTimeVal = "";
                                string dimension = "";
                                string metricNamesStr = "";

                                foreach (AzureMetricValReq metricReq in metricReqsByList)
                                {
                                    // All counters in a group go into one comma-separated
                                    // metricnames list. Every member shares the interval and
                                    // dimension, so taking them from the last member gives the
                                    // same result as any other. For example, A and B give "A,B,"
                                    // before the trailing comma is trimmed.
                                    metricNamesStr += String.Format("{0},", metricReq.counter);
                                    smallestTimeVal = metricReq.smallestTimeVal;
                                    dimension = metricReq.dimension;
                                }
                                metricNamesStr = metricNamesStr.TrimEnd(',');

                                // The timespan covers the 65 minutes before now as two ISO 8601
                                // round-trip timestamps joined by a slash, then escaped for the
                                // query string.
                                DateTime utcNow = DateTime.UtcNow;
                                DateTime oldestDateTime = utcNow.AddMinutes(-65);
                                string timeSpan = Uri.EscapeDataString(String.Format("{0}/{1}", oldestDateTime.ToString("o"), utcNow.ToString("o")));

                                // resID is inserted as-is right after the host, so it has to begin
                                // with a slash. The interval is the group's PER value, such as
                                // PT1M.
                                string requestUrlAzure = String.Format("https://management.azure.com{0}/providers/microsoft.insights/metrics?api-version=2018-01-01&metricnames={1}&timespan={2}&interval={3}",
                                    resID,
                                    metricNamesStr,
                                    timeSpan,
                                    smallestTimeVal);

                                //dimension only used if it is a required one
                                if (dimension.Length > 0)
                                {
                                    // A dimension is name=value; for example, VMName=vm1 becomes
                                    // the filter VMName eq 'vm1'. Any other count of '=' parts
                                    // logs the bad text and skips the whole group without setting
                                    // errMsg, so the reply can still succeed with the other
                                    // groups' values.
                                    string[] nvp = dimension.Split('=');
                                    if (nvp.Length != 2)
                                    {
                                        ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("BAD DIMENSION FORMAT: {0}", dimension));
                                        continue;
                                    }
                                    string filtExp = String.Format("{0} eq '{1}'", nvp[0], nvp[1]);
                                    requestUrlAzure += "&$filter=" + Uri.EscapeDataString(filtExp);
                                }

                                HttpResponseMessage responseGetValues;
                                try
                                {
                                    // GetAsync(...).Result blocks until the response arrives.
                                    // Failures come wrapped in an AggregateException, which is why
                                    // the catch prefers the inner exception's message.
                                    responseGetValues = httpGetValues.GetAsync(requestUrlAzure).Result;
                                }
                                catch (Exception e)
                                {
                                    // a network failure abandons the remaining keys; the reply carries the error
                                    errMsg = String.Format("Error retrieving metric values.  Err={0}", e.InnerException != null ? e.InnerException.Message : e.Message);
                                    ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("Request error: {0}", errMsg));
                                    break;
                                }
                                // On success the body is read and parsed. On failure the body text
                                // is stored as the error and the loop goes on to the next group.
                                if (responseGetValues.IsSuccessStatusCode)
                                {
                                    string dataString = responseGetValues.Content.ReadAsStringAsync().Result;

                                    JsonElement rootElement = JsonDocument.Parse(dataString).RootElement;
                                    // The response holds one entry per requested metric under
                                    // value, and each entry's time series hold the data points.
                                    if (rootElement.TryGetProperty("value", out JsonElement value))
                                    {
                                        foreach (var metricResult in value.EnumerateArray())
                                        {
                                            //all have "response/value/name/value" - the name field is needed to locate the proper JSON section
                                            string metricName = metricResult.GetProperty("name").GetProperty("value").GetString();
                                            if (metricResult.TryGetProperty("timeseries", out JsonElement timeSeriesElement))
                                            {
                                                foreach (var tSeriesElement in timeSeriesElement.EnumerateArray())
                                                {
                                                    if (tSeriesElement.TryGetProperty("data", out JsonElement dataElement))
                                                    {
                                                        // Only the last data point of each time series is
                                                        // used. An empty data array yields a default element
                                                        // whose kind is Undefined, and that series is
                                                        // skipped.
                                                        JsonElement lastDataElement = dataElement.EnumerateArray().LastOrDefault();
                                                        if (lastDataElement.ValueKind != JsonValueKind.Undefined)
                                                        {
                                                            string timeStamp = lastDataElement.TryGetProperty("timeStamp", out JsonElement timeStampElement) ? timeStampElement.GetString() : "";
                                                            string valStr = "";
                                                            // A point without a timestamp is logged and adds
                                                            // nothing to valDict.
                                                            if (timeStamp.Length > 0)
                                                            {
                                                                JsonElement metricValElement;
                                                                // The first aggregation present wins, checked in the
                                                                // order average, total, maximum, minimum, count.
                                                                // With none present, an empty string is still
                                                                // stored, so the metric appears in the reply.
                                                                if (lastDataElement.TryGetProperty("average", out metricValElement))
                                                                    valStr = metricValElement.ToString();
                                                                else if (lastDataElement.TryGetProperty("total", out metricValElement))
                                                                    valStr = metricValElement.ToString();
                                                                else if (lastDataElement.TryGetProperty("maximum", out metricValElement))
                                                                    valStr = metricValElement.ToString();
                                                                else if (lastDataElement.TryGetProperty("minimum", out metricValElement))
                                                                    valStr = metricValElement.ToString();
                                                                else if (lastDataElement.TryGetProperty("count", out metricValElement))
                                                                    valStr = metricValElement.ToString();
                                                                else
                                                                {
                                                                    valStr = "";
                                                                    ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("No value returned for metric {0}", metricName));
                                                                }

                                                                // A dimensioned value is keyed name(dimension), so the
                                                                // same metric under two dimensions keeps both; several
                                                                // time series of one key leave the last one's value.
                                                                valDict[dimension.Length > 0 ? String.Format("{0}({1})", metricName, dimension) : metricName] = valStr;
                                                            }
                                                            else
                                                            {
                                                                ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("No timestamp returned for metric {0}", metricName));
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // A parsed response with a value array moves on to the
                                        // next group; the two lines below run only when the root
                                        // has no value property.
                                        continue;
                                    }
                                    // Errors from a group overwrite errMsg and the loop goes on,
                                    // so the last failing group's text is the one sent. Any error
                                    // makes the reply carry ERR instead of the values already
                                    // collected.
                                    errMsg = "missing root in JSON data";
                                    ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("bad JSON = {0}", dataString));
                                }
                                else
                                {
                                    // A non-success status puts the response body into errMsg.
                                    errMsg = responseGetValues.Content.ReadAsStringAsync().Result;
                                    ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("Request error: {0}", errMsg));
                                }
                            }
                        }
                        // Reached after all groups, including when some failed. The token returns
                        // to the pool for the next handler with the same tenant and client.
                        ReturnAccessToken(tenantID, clientID, token);
                    }
                    else
                        errMsg = allErrMsgs;
                }
                else
                    errMsg = "corrupt XML archive";
            }
            else
                errMsg = String.Format("error connecting to the central server with dexID {0}", reqDexID);

            if (replyDexID.Length > 0)
            {
                // An empty result with no error still gets an explicit message, so a vals entry is
                // written only when it holds at least one value.
                if (( valDict.Count == 0 ) && (errMsg.Length == 0 ))
                {
                    errMsg = "No data available from Azure for the past hour";
                }

                XMLArchive archive = new XMLArchive(eXMLArchiveMode.xamWRITE);

                // The reply carries either ERR or vals, never both.
                if (errMsg.Length > 0)
                {
                    archive.WriteToArchive("ERR", errMsg);
                    ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("ERR = {0}", errMsg));
                }
                else
                {
                    archive.WriteToArchive("vals", valDict);
                }

                Request reply = new Request();
                string answer = "";

                code = Request.rrCode.S_SUCCESS;
                // The send result is not checked: once a reply address exists, the method returns
                // 0 whether data or an error was sent.
                reply.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", replyDexID, archive.GetXML()), ref answer, ref code, true, "HandleGetMetricValues");
                return 0;
            }

            // Reached only when no reply address was read, that is, when the fetch or the archive
            // failed or RETDEXID was empty.
            ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricValues", String.Format("Final ERR = {0}", errMsg));
            return 1;
        }

        /// <summary>
        /// Asks the metrics endpoint for the metadata of one metric, with a wildcard filter on one
        /// dimension. Returns each dimension name found, mapped to its distinct values in
        /// first-seen order. Every failure is logged instead of thrown, and the map is returned as
        /// far as it was filled, empty when no response was parsed. Callers can therefore merge the
        /// result without extra checks.
        /// </summary>
        private static Dictionary<string, List<string>> GetDimensions(HttpClient httpGetDimensions, string metricName, string resourceID, string dimensionName)
        {
            Dictionary<string, List<string>> vals = new Dictionary<string, List<string>>();

            ///ie /subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Compute/virtualMachineScaleSets/{resourceName}
            string[] rendIdParts = resourceID.Split('/');
            // Splitting a resource ID such as /subscriptions/S/resourceGroups/G/providers/P/T/N
            // gives nine parts, the first one empty, so S, G, P, T and N sit at indexes 2, 4, 6, 7
            // and 8. An ID with fewer parts cannot supply index 8 and returns an empty map.
            if ( rendIdParts.Length < 9)
            {
                ReqRespDNClient.Request.RecordErrMsg("GetDimensions", String.Format("Bad resourceID: [{0}]", resourceID));
                return vals;
            }
            string subscriptionID = rendIdParts[2];
            string resourceGroup = rendIdParts[4];
            string applicationID = rendIdParts[6];
            string resourceType = rendIdParts[7];
            string resourceName = rendIdParts[8];

            DateTime utcNow = DateTime.UtcNow;
            // Same 65-minute window as HandleGetMetricValues uses for its value requests.
            DateTime oldestDateTime = utcNow.AddMinutes(-65);
            string timeSpan = Uri.EscapeDataString(String.Format("{0}/{1}", oldestDateTime.ToString("o"), utcNow.ToString("o")));

            //try &$filter=VMName eq '*' ..any applicaiton type or metric type
            string dimFilter = Uri.EscapeDataString(String.Format("{0} eq '*'", dimensionName));

            //GET https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/{application}/{resourceType}/{resourceName}/providers/microsoft.insights/metrics?timespan={starttime}/{endtime}&$filter={$filter}&resultType=metadata&api-version=2024-02-01
            try
            {
                // The URL is rebuilt from the ID parts. The wildcard filter, for example VMName eq
                // '*', asks for every value of the dimension. resultType=metadata returns those
                // values under metadatavalues instead of data points.
                string requestUrlAzure = String.Format("https://management.azure.com/subscriptions/{0}/resourceGroups/{1}/providers/{2}/{3}/{4}/providers/microsoft.insights/metrics?metricnames={5}&timespan={6}&$filter={7}&resultType=metadata&api-version=2024-02-01",
                    subscriptionID, resourceGroup, applicationID, resourceType, resourceName, metricName, timeSpan, dimFilter);

                HttpResponseMessage responseDimValues = httpGetDimensions.GetAsync(requestUrlAzure).Result;
                if (responseDimValues.IsSuccessStatusCode)
                {
                    string dataString = responseDimValues.Content.ReadAsStringAsync().Result;

                    JsonElement rootElement = JsonDocument.Parse(dataString).RootElement;
                    if (rootElement.TryGetProperty("value", out JsonElement value))
                    {
                        foreach (var metricResult in value.EnumerateArray())
                        {
                            // Each time series of the metadata response carries its dimension
                            // values under metadatavalues.
                            if (metricResult.TryGetProperty("timeseries", out JsonElement timeSeriesElement))
                            {
                                foreach ( JsonElement tSeriesElement in timeSeriesElement.EnumerateArray())
                                {
                                    if (tSeriesElement.TryGetProperty("metadatavalues", out JsonElement dimensionElements))
                                    {
                                        // Only the last metadata entry of each time series is
                                        // read. An empty array gives an Undefined element, and
                                        // that series is skipped.
                                        JsonElement dimensionElement = dimensionElements.EnumerateArray().LastOrDefault();
                                        if (dimensionElement.ValueKind != JsonValueKind.Undefined)
                                        {
                                            string dimKey = "";

                                            if (dimensionElement.TryGetProperty("name", out JsonElement name) && name.TryGetProperty("value", out JsonElement nameElement))
                                                dimKey = nameElement.ToString();

                                            string dimVal = "";
                                            if (dimensionElement.TryGetProperty("value", out JsonElement dimElement))
                                                dimVal = dimElement.ToString();

                                            // Pairs missing a name or a value are dropped, and the
                                            // Contains checks keep each value list free of
                                            // duplicates. For example, three series reporting vm1,
                                            // vm1 and vm2 give VMName with vm1 and vm2.
                                            if ((dimKey.Length > 0) && (dimVal.Length > 0))
                                            { 
                                                if (!vals.ContainsKey(dimKey))
                                                {
                                                    vals.Add(dimKey, new List<string>());
                                                }
                                                if (!vals[dimKey].Contains(dimVal))
                                                {
                                                    vals[dimKey].Add(dimVal);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A non-success status is logged with its body, and the empty map is returned.
                    string errMsg = responseDimValues.Content.ReadAsStringAsync().Result;
                    ReqRespDNClient.Request.RecordErrMsg("GetDimensions", String.Format("Error for metric {0}, dimension{1}: {2}", metricName, dimensionName, errMsg));
                }
            }
            catch ( Exception e ) 
            {
                // Exceptions, including ones from .Result or from JSON parsing, are logged with
                // the inner message appended and do not reach the caller.
                string errMsg = e.Message; 
                if ( e.InnerException != null )
                {
                    errMsg += String.Format("\r\nInner exceptions: {0}", e.InnerException.Message);
                }
                ReqRespDNClient.Request.RecordErrMsg("GetDimensions", String.Format("Error for metric {0}, dimension{1}: {2}", metricName, dimensionName, errMsg));
            }
            return vals;
        }

        /// <summary>
        /// Fetches the metric definitions of the resource in RESID, each with its alias,
        /// description, unit, smallest time grain and dimension values. It sends the list as an
        /// XMLArchive to DATADEXID, or the plain error text to ERRDEXID.
        /// </summary>
        public static uint HandleGetMetricListForDevice(Arguments cmdLine, bool bDebugging)
        {
            // Unlike HandleGetMetricValues, all inputs come from the command line, including both
            // reply addresses.
            string tenantID = cmdLine["TENTANTID"], clientID = cmdLine["CLIENTID"], clientSecret = cmdLine["CLIENTSECRET"], errDexID = cmdLine["ERRDEXID"], dataDexID = cmdLine["DATADEXID"], resID = cmdLine["RESID"];
            List<AzureMetricDef> metricList = new List<AzureMetricDef>();

            string errMsg = "";
            AccessToken token = GetAccessToken(tenantID, clientID, clientSecret, ref errMsg);
            if (errMsg.Length == 0)
            {
                 // bFinished becomes false on a failed definitions request, a missing root, or an
                 // exception. The token is returned to the pool only while it stays true.
                 bool bFinished = true;
                // Initialize the client.
                using (HttpClient httpGetMetricDef = new HttpClient())
                {
                    // Two clients share one token: one for the definitions call, and one passed
                    // into GetDimensions for each dimension lookup.
                    using (HttpClient httpGetDimensions = new HttpClient())
                    {
                        httpGetMetricDef.DefaultRequestHeaders.AcceptLanguage.Clear();
                        httpGetMetricDef.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en"));
                        httpGetMetricDef.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);

                        httpGetDimensions.DefaultRequestHeaders.AcceptLanguage.Clear();
                        httpGetDimensions.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en"));
                        httpGetDimensions.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);

                        try
                        {
                            // One call returns the definitions of all metrics of the resource. As
                            // in HandleGetMetricValues, resID follows the host directly and has to
                            // start with a slash.
                            string requestUrlAzure = String.Format("https://management.azure.com{0}/providers/microsoft.insights/metricDefinitions?api-version=2018-01-01", resID);

                            HttpResponseMessage responseMetricDef = httpGetMetricDef.GetAsync(requestUrlAzure).Result;
                            if (responseMetricDef.IsSuccessStatusCode)
                            {
                                string dataString = responseMetricDef.Content.ReadAsStringAsync().Result;

                                JsonElement rootElement = JsonDocument.Parse(dataString).RootElement;
                                if (rootElement.TryGetProperty("value", out JsonElement value))
                                {
                                    foreach (var metricResult in value.EnumerateArray())
                                    {
                                        // Entries without name.value are skipped. alias is the
                                        // localized name, and the other fields default to empty
                                        // strings when absent.
                                        if (metricResult.TryGetProperty("name", out JsonElement valElement) && valElement.TryGetProperty("value", out JsonElement nameElement))
                                        {
                                            string name = nameElement.GetString();
                                            string alias = "";

                                            if (valElement.TryGetProperty("localizedValue", out JsonElement aliasElement))
                                                alias = aliasElement.GetString();

                                            string description = "";
                                            if (metricResult.TryGetProperty("displayDescription", out JsonElement descElement))
                                                description = descElement.ToString();

                                            string unit = "";
                                            if (metricResult.TryGetProperty("unit", out JsonElement unitElement))
                                                unit = unitElement.ToString();

                                            //get the dimensions
                                            Dictionary<string, List<string>> dimSet = new Dictionary<string, List<string>>();
                                            // JsonElement.ToString gives True or False for a
                                            // boolean. Dimensions are therefore looked up unless
                                            // the flag is explicitly false, including when the
                                            // flag is absent.
                                            string isDimensionRequired = "";
                                            if (metricResult.TryGetProperty("isDimensionRequired", out JsonElement isDimensionRequiredEl))
                                            {
                                                isDimensionRequired = isDimensionRequiredEl.ToString();
                                            }
                                            // When the flag is false, or there is no dimensions
                                            // array, dimSet stays empty and the metric is kept
                                            // without dimensions.
                                            if (isDimensionRequired != "False" &&
                                                metricResult.TryGetProperty("dimensions", out JsonElement dimensionsElArr))
                                            {
                                                foreach (JsonElement dimensionsEl in dimensionsElArr.EnumerateArray())
                                                {
                                                    string dimensionName = "";
                                                    if (dimensionsEl.TryGetProperty("value", out JsonElement dimNameEl))
                                                    {
                                                        dimensionName = dimNameEl.ToString();
                                                        // One metadata request is made per dimension name.
                                                        // The results are merged into dimSet without
                                                        // duplicate values, so two lookups that both report
                                                        // vm1 under VMName keep a single vm1.
                                                        Dictionary<string, List<string>> dimVals = GetDimensions(httpGetDimensions, name, resID, dimensionName);

                                                        foreach ( string dimValKey in dimVals.Keys)
                                                        {  
                                                            if (!dimSet.ContainsKey(dimValKey))
                                                            {
                                                                dimSet.Add(dimValKey, new List<string>());
                                                            }
                                                            foreach (string dimValue in dimVals[dimValKey])
                                                            { 
                                                                if (!dimSet[dimValKey].Contains(dimValue))
                                                                {
                                                                    dimSet[dimValKey].Add(dimValue);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // A metric whose dimensions were looked up but
                                                // yielded no values is left out of the list;
                                                // continue moves to the next definition.
                                                if (dimSet.Count == 0)
                                                {
                                                    ReqRespDNClient.Request.RecordErrMsg("HandleGetMetricListForDevice", String.Format("Metric {0} requires dimensions, but none are available, so not returning metric", nameElement));
                                                    continue;
                                                }
                                            }

                                            // PT1M is the fallback when metricAvailabilities is
                                            // missing or holds no grain starting with PT.
                                            string smallestTimeVal = "PT1M";
                                            if (metricResult.TryGetProperty("metricAvailabilities", out JsonElement smallestTimeValEls))
                                            {
                                                // Starts far above any parsed grain (144000
                                                // minutes), so the first PT grain replaces it.
                                                int smallestTimeValMins = 24 * 60 * 100;
                                                foreach (JsonElement smallestTimeValEl in smallestTimeValEls.EnumerateArray())
                                                {
                                                     if (smallestTimeValEl.TryGetProperty("timeGrain", out JsonElement tgEl))
                                                    {
                                                        string time = tgEl.ToString();
                                                        // Grains are ISO 8601 durations, and only PT forms
                                                        // are read. The digits between PT and the last
                                                        // letter give the count: PT5M gives 5 minutes, PT1H
                                                        // gives 60 and PT6H gives 360. With PT1M, PT5M and
                                                        // PT1H available, PT1M is kept.
                                                        if ( time.IndexOf("PT") == 0 )
                                                        {
                                                            char units = time[time.Length - 1];
                                                            int vals = 0;
                                                            int.TryParse(time.Substring(2, time.Length - 3), out vals);
                                                            int newTimeInMin = 0;
                                                            switch ( units )
                                                            {
                                                                case 'D':
                                                                    newTimeInMin = vals * 24 * 60;
                                                                    break;
                                                                case 'H':
                                                                    newTimeInMin = vals * 60;
                                                                    break;
                                                                case 'M':
                                                                    newTimeInMin = vals;
                                                                    break;
                                                            }

                                                            // Strict less-than keeps the earlier grain on ties.
                                                            // What is stored is the grain text as the service
                                                            // wrote it, not the minute count.
                                                            if ( newTimeInMin < smallestTimeValMins)
                                                            { 
                                                                smallestTimeValMins = newTimeInMin;
                                                                smallestTimeVal = time;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            AzureMetricDef currMetricResult = new AzureMetricDef();
                                            currMetricResult.alias = alias;
                                            currMetricResult.name = name;
                                            currMetricResult.smallestTimeVal = smallestTimeVal;
                                            currMetricResult.unit = unit;
                                            currMetricResult.description = description;
                                            currMetricResult.dimensions = dimSet;
                                            metricList.Add(currMetricResult);
                                        }
                                    }
                                }
                                else
                                {
                                    //if an error happens on the first, just quit
                                    errMsg = String.Format("Missing root element.  Response={0}", dataString);
                                    bFinished = false;
                                }
                            }
                            else
                            {
                                // The error body becomes the message sent to ERRDEXID.
                                errMsg = responseMetricDef.Content.ReadAsStringAsync().Result;
                                bFinished = false;
                            }

                        }
                        catch ( Exception e)
                        {
                            bFinished = false;
                            errMsg = String.Format("Error retrieving metrics.  Err={0}", e.Message);
                            if ( e.InnerException != null )
                            {
                                errMsg += "\r\n";
                                errMsg += e.InnerException.Message;
                            }
                        }
                        // The token goes back to the pool only after a run with no failure. After
                        // a failure the token is dropped, and the next call takes another from the
                        // pool or requests a new one.
                        if ( bFinished )
                        {
                            ReturnAccessToken(tenantID, clientID, token);
                        }
                    }
                }
            }
            // Any error, including a credential failure from GetAccessToken, sends the raw text as
            // DATA to ERRDEXID and returns 1 without sending the list.
            if ( errMsg.Length > 0 )
            {
                Request req = new Request();
                string errAnswer = "";

                ReqRespDNClient.Request.rrCode code = Request.rrCode.S_SUCCESS;
                req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", errDexID, errMsg), ref errAnswer, ref code, true, "HandleGetMetricListForDevice");
                return 1;
            }

            // The archive starts with count. Then each metric writes name, alias, desc, unit,
            // smPer and dimCount in that order, and dimCount tells how many key and vals pairs
            // follow for that metric.
            XMLArchive archive = new XMLArchive(eXMLArchiveMode.xamWRITE);

            archive.WriteToArchive("count", metricList.Count);
            foreach ( AzureMetricDef metricResult in metricList )
            {
                archive.WriteToArchive("name", metricResult.name);
                archive.WriteToArchive("alias", metricResult.alias);
                archive.WriteToArchive("desc", metricResult.description);
                archive.WriteToArchive("unit", metricResult.unit);
                archive.WriteToArchive("smPer", metricResult.smallestTimeVal);
                archive.WriteToArchive("dimCount", metricResult.dimensions.Count);
                foreach (string key in metricResult.dimensions.Keys)
                {
                    archive.WriteToArchive("key", key);
                    archive.WriteToArchive("vals", metricResult.dimensions[key].ToArray());
                }

            }

            Request req2 = new Request();
            string dataAnswer = "";

            ReqRespDNClient.Request.rrCode code2 = Request.rrCode.S_SUCCESS;
            // The send result is not checked; 0 is returned once the list has been sent.
            req2.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dataDexID, archive.GetXML()), ref dataAnswer, ref code2, true, "HandleGetMetricListForDevice");
            return 0;
        }

        /// <summary>
        /// Walks every subscription the credentials can see, every resource group in each, and
        /// every resource in each group. It sends the resource list as an XMLArchive to DATADEXID.
        /// Any exception along the way sends its message to ERRDEXID instead and returns 1. This
        /// handler authenticates through ArmClient and does not use the token pool.
        /// </summary>
        public static uint HandleGetResourceListForCreds(Arguments cmdLine, bool bDebugging)
        {
            string tenantID = cmdLine["TENTANTID"], clientID = cmdLine["CLIENTID"], clientSecret = cmdLine["CLIENTSECRET"], errDexID = cmdLine["ERRDEXID"], dataDexID = cmdLine["DATADEXID"];

            try
            {
                ClientSecretCredential credential = new ClientSecretCredential(tenantID, clientID, clientSecret);
                ArmClient client = new ArmClient(credential);
                List<GenericResource> resources = new List<GenericResource>();

                // GetAll pages through the subscriptions lazily, so the service calls happen
                // during the foreach below, inside the try.
                var vms = client
                            .GetSubscriptions()
                            .GetAll();

                XMLArchive archive = new XMLArchive(eXMLArchiveMode.xamWRITE);

                Dictionary<string, string> subIDs = new Dictionary<string, string>();

                // Each subscription's display name is recorded before its resources are listed, so
                // the subName lookup below finds an entry for the subscription of every collected
                // resource.
                foreach ( SubscriptionResource subResource in vms )
                {
                    // The map goes from subscription ID to the subscription's display name, and it
                    // is used below to label each resource.
                    subIDs[subResource.Id.SubscriptionId] = subResource.Data.DisplayName;
                    {
                        foreach ( ResourceGroupResource resGroupElement in subResource.GetResourceGroups() )
                        {
                            foreach ( GenericResource resElements in resGroupElement.GetGenericResources())
                            {
                                resources.Add(resElements);
                            }
                        }
                    }
                }

                // rcount is the number of resources collected; entries lacking an Id or a Name are
                // not written.
                archive.WriteToArchive("rcount", resources.Count);
                foreach (GenericResource resElem in resources)
                {
                    if ((null != resElem.Data.Id) &&
                        null != resElem.Data.Name)
                    {
                        // Each resource writes id, kind, name, loc, group, subID and subName in
                        // that order. A missing kind becomes an empty string, and a location
                        // without a display name becomes global.
                        archive.WriteToArchive("id", (string)resElem.Data.Id);
                        archive.WriteToArchive("kind", (null == resElem.Data.Kind) ? "" : resElem.Data.Kind);
                        archive.WriteToArchive("name", resElem.Data.Name);
                        archive.WriteToArchive("loc", (null == resElem.Data.Location.DisplayName) ? "global" : resElem.Data.Location.DisplayName);
                        archive.WriteToArchive("group", resElem.Data.Id.ResourceGroupName);
                        archive.WriteToArchive("subID", resElem.Data.Id.SubscriptionId);
                        // The subscription ID taken from the resource's own ID is looked up in the
                        // map filled above.
                        archive.WriteToArchive("subName", subIDs[resElem.Data.Id.SubscriptionId]);
                    }
                }

                {
                    Request req2 = new Request();
                    string dataAnswer = "";

                    ReqRespDNClient.Request.rrCode code2 = Request.rrCode.S_SUCCESS;
                    req2.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dataDexID, archive.GetXML()), ref dataAnswer, ref code2, true, "HandleGetResourceListForCreds");
                    return 0;
                }
            }
            catch (Exception e)
            {
                // Inner exception text is appended after three spaces, and the whole text is sent
                // as DATA to ERRDEXID.
                string errMsg = e.Message;
                if (e.InnerException != null)
                {
                    errMsg += "   ";
                    errMsg += e.InnerException.Message;
                }

                Request req = new Request();
                string errAnswer = "";

                ReqRespDNClient.Request.rrCode code = Request.rrCode.S_SUCCESS;
                req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", errDexID, errMsg), ref errAnswer, ref code, true, "HandleGetResourceListForCreds");

                return 1;
            }
        }
        /// <summary>
        /// Appends a token to the end of its tenant|client list, creating the list on first use.
        /// GetAccessToken takes tokens from the front, so the earliest returned token is tried
        /// first.
        /// </summary>
        private static void ReturnAccessToken(string tenantID, string clientID, AccessToken acto)
        {
            string key = TokenMapKey(tenantID, clientID);
            lock (sTokenList)
            {
                if (!sTokenList.ContainsKey(key))
                {
                    sTokenList.Add(key, new List<AccessToken>());
                }
                sTokenList[key].Add(acto);
            }
        }

        /// <summary>
        /// Takes tokens from the front of the pool for this tenant and client, under the lock,
        /// until one has more than 30 minutes left. Tokens with less are removed and not put back.
        /// With the pool empty, it asks the credential for a new management-scope token. On
        /// failure, errMsg gets the message plus the inner one. The last token taken from the pool
        /// is then returned, or a default token if none was taken, so callers must check errMsg
        /// rather than the token.
        /// </summary>
        private static AccessToken GetAccessToken(string tenantID, string clientID, string clientSecret, ref string errMsg)
        {
            string key = TokenMapKey(tenantID, clientID);

            errMsg = "";

            AccessToken validOne = new AccessToken();
            while (true)
            {
                lock (sTokenList)
                {
                    if (!sTokenList.ContainsKey(key))
                        break;
                    if (sTokenList[key].Count == 0)
                        break;
                    AccessToken acto = sTokenList[key][0];
                    sTokenList[key].RemoveAt(0);
                    validOne = acto;

                    DateTime now = DateTime.Now;
                    // For example, a token expiring 45 minutes from now is returned. One expiring
                    // in 20 minutes, or already expired, is discarded, and the loop tries the
                    // next.
                    if (now < acto.ExpiresOn)
                    {
                        TimeSpan difference = acto.ExpiresOn - now;
                        if (difference.TotalMinutes > 30)
                            return acto;
                    }
                }
            }

            ClientSecretCredential credential = new ClientSecretCredential(tenantID, clientID, clientSecret);
            ArmClient client = new ArmClient(credential);

            // Initialize the client.
            using (HttpClient httpck = new HttpClient())
            {
                httpck.DefaultRequestHeaders.AcceptLanguage.Clear();
                httpck.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en"));

                // The scope is the default scope of the management endpoint, the same host the
                // handlers send their bearer requests to.
                TokenRequestContext tcs = new TokenRequestContext(new string[] { "https://management.azure.com/.default" });
                try
                {
                    // GetToken blocks on the token service. The new token is not added to the pool
                    // here; the caller hands it in with ReturnAccessToken when done.
                    return credential.GetToken(tcs);
                }
                catch (AuthenticationFailedException e)
                {
                    errMsg = e.Message;
                    if (e.InnerException != null)
                    {
                        errMsg += "   ";
                        errMsg += e.InnerException.Message;
                    }

                    return validOne;
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                    if (e.InnerException != null)
                    {
                        errMsg += "   ";
                        errMsg += e.InnerException.Message;
                    }

                    return validOne;
                }
            }
        }

        /// <summary>
        /// The key joins tenant and client with a bar, for example t1|c1. The secret is not part of
        /// it, so two secrets for the same pair share one pool.
        /// </summary>
        private static string TokenMapKey(string tenantID, string clientID)
        {
            return String.Format("{0}|{1}", tenantID, clientID);
        }

        /// <summary>
        /// Checks credentials by getting a token. Success returns the token to the pool and returns
        /// 0 without sending anything. Failure sends the error text to ERRDEXID and returns 1.
        /// </summary>
        public static uint HandleVerifyAzureCreds(Arguments cmdLine, bool bDebugging)
        {
            string tenantID = cmdLine["TENTANTID"], clientID = cmdLine["CLIENTID"], clientSecret = cmdLine["CLIENTSECRET"], errDexID = cmdLine["ERRDEXID"];

            string errMsg = "";

            AccessToken token = GetAccessToken(tenantID, clientID, clientSecret, ref errMsg);

            if (errMsg.Length == 0)
            {
                ReturnAccessToken(tenantID, clientID, token);
                return 0;
            }

            Request req = new Request();
            string errAnswer = "";

            ReqRespDNClient.Request.rrCode code = Request.rrCode.S_SUCCESS;
            req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", errDexID, errMsg), ref errAnswer, ref code, true, "HandleVerifyAzureCreds");
            return 1;
        }
    }
}
