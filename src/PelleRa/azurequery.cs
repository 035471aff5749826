/*
 * Answers central-server requests about a cloud account by calling Azure Resource Manager and
 * Azure Monitor REST endpoints. It can verify a service principal, list subscriptions' resources,
 * list a resource's metric definitions with dimension values, and read the latest metric values.
 * Inputs come from command-line arguments or from an XML archive fetched with a data-exchange GET.
 * Results or error text go back with a data-exchange PUT to the id the caller supplied. Bearer
 * tokens are kept in a static pool keyed by tenant and client. Each handler takes a token with
 * GetAccessToken, wraps it in a pipeline for its HTTP calls, and hands it back with
 * ReturnAccessToken when the work did not throw.
 */
using CommandLine.Utility;
using ReqRespDNClient;
using Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Request = ReqRespDNClient.Request;

namespace PelleRa
{
    /// <summary>
    /// Static command handlers, each taking the parsed Arguments and returning a process-style
    /// code, 0 for success or for a reply that was delivered, 1 otherwise.
    /// </summary>
    internal class AzureQuery
    {
        #region "Azure Common tasks"

        // custom data exchange dex

        const int RID_DATA_EXCHANGE_PUT = 34;
        const int RID_DATA_EXCHANGE_GET = 35;

        /// <summary>
        /// Fetches the request archive named by DEXIDIN, reads credentials, resource id and a list
        /// of counter/period/dimension triples, queries Azure Monitor once per distinct
        /// period+dimension, and writes either a name-to-value map or an ERR string to RETDEXID.
        /// Returns 0 whenever a RETDEXID was read and a reply was sent, even if that reply is an
        /// error; returns 1 when no reply target is known.
        /// </summary>
        public static UInt32 HandleGetMetricValues(Arguments cmdLine, bool bDebugging)
        {
            string dexID = cmdLine["DEXIDIN"];
            string request = "";
            Request oReq = new Request();
            Request.rrCode eCode = Request.rrCode.S_SUCCESS;
            Dictionary<string, string> oValMap = new Dictionary<string, string>();
            string errMsg = "";
            // Stays empty unless the archive is read, so every failure before RETDEXID is read
            // ends in the log-and-return-1 path at the bottom.
            string retDexID = "";            

            // The GET reply (the archive XML) is placed in request; a false result means the
            // server could not be reached, which is recorded in errMsg.
            if (oReq.SendRequest(RID_DATA_EXCHANGE_GET, string.Format("<DEXID>{0}</DEXID>", dexID),
                                 ref request, ref eCode, true, "HandleGetMetricValues"))
            {
                XMLArchive oArchIn = new XMLArchive(eXMLArchiveMode.xamREAD);

                if (oArchIn.SetXML(request))
                {
                    string tenantID = "";
                    string clientID = "";
                    string clientSecret = "";
                    string resID = "";
                    List<AzureMetricValReq> iter_metrics = new List<AzureMetricValReq>();

                    // Unlike the other handlers, this one takes its credentials from the fetched
                    // archive, not from the command line.
                    oArchIn.ReadFromArchive("TENANTID", ref tenantID);
                    oArchIn.ReadFromArchive("CLIENTID", ref clientID);
                    oArchIn.ReadFromArchive("CLIENTSECRET", ref clientSecret);
                    oArchIn.ReadFromArchive("RESID", ref resID);
                    UInt32 numCounters = 0;
                    // COUNTERS-COUNT defaults to 0, in which case no counters are read and the
                    // request later reports that no data is available.
                    oArchIn.ReadFromArchive("COUNTERS-COUNT", ref numCounters, 0);

                    for (UInt32 ixCounter = 0; ixCounter < numCounters; ixCounter++)
                    {
                        AzureMetricValReq oReqMetric = new AzureMetricValReq();
                        // The same three tags are read once per counter, so the counter, its
                        // period and its dimension are paired by the order the entries are read
                        // from the archive.
                        oArchIn.ReadFromArchive("CNTR", ref oReqMetric.counter);
                        oArchIn.ReadFromArchive("PER", ref oReqMetric.smallestTimeVal);
                        oArchIn.ReadFromArchive("DIM", ref oReqMetric.dimension);
                        iter_metrics.Add(oReqMetric);
                    }

                    // RETDEXID is read after all counter entries; if it is absent, no reply is
                    // ever sent for this request.
                    oArchIn.ReadFromArchive("RETDEXID", ref retDexID);

                    Request.RecordErrMsg("HandleGetMetricValues",
                            string.Format("Starting to get Azure values from resource {0}", resID));

                    // Returns a pooled token with more than 30 minutes left or a freshly issued
                    // one; a non-empty errMsg means no usable token was obtained and all Azure
                    // work is skipped.
                    var credential = GetAccessToken(tenantID, clientID, clientSecret, ref errMsg);

                    if (errMsg.Length == 0)
                    {
                        // Group by timeGrain + dimension so results stay aligned per timeseries.
                        Dictionary<string, List<AzureMetricValReq>> oGrouped = new Dictionary<string, List<AzureMetricValReq>>();
                        // Counters with the same time grain and dimension go into one REST call.
                        // For example, CPU and Memory at PT1M with no dimension share key "PT1M-",
                        // while Disk at PT1M with "LUN=0" gets key "PT1M-LUN=0" and its own call
                        // with a filter.
                        foreach (AzureMetricValReq req in iter_metrics)
                        {
                            string key = string.Format("{0}-{1}", req.smallestTimeVal, req.dimension);
                            if (oGrouped.ContainsKey(key))
                            {
                                oGrouped[key].Add(req);
                            }
                            else
                            {
                                List<AzureMetricValReq> oList = new List<AzureMetricValReq>();
                                oList.Add(req);
                                oGrouped.Add(key, oList);
                            }
                        }

                        var armPipeline = CreateArmPipeline(credential);
                        // Only an exception stops the token from going back to the pool; HTTP
                        // errors and bad JSON still return it.
                        bool bReturnToken = true;

                        try
                        {
                            foreach (string key in oGrouped.Keys)
                            {
                                List<AzureMetricValReq> oList = oGrouped[key];
                                string timeGrain = "";
                                string dimension = "";
                                string metricNames = "";
                                foreach (AzureMetricValReq oMetric in oList)
                                {
                                    // Names are joined with commas and the trailing comma removed,
                                    // e.g. "CPU,Memory,". becomes "CPU,Memory". Grain and
                                    // dimension are the same for every entry in the group by
                                    // construction of the key, so keeping the last one is enough.
                                    metricNames += string.Format("{0},", oMetric.counter);
                                    timeGrain = oMetric.smallestTimeVal;
                                    dimension = oMetric.dimension;
                                }
                                metricNames = metricNames.TrimEnd(',');

                                DateTime oEndTime = DateTime.UtcNow;
                                // A 65-minute window ending now in UTC, written in round-trip "o"
                                // format and escaped as one value so the '/' and ':' characters
                                // survive in the query string.
                                DateTime oStartTime = oEndTime.AddMinutes(-65);
                                string timespanPart = Uri.EscapeDataString(
                                    string.Format("{0}/{1}", oStartTime.ToString("o"), oEndTime.ToString("o")));

                                // resID is used as the URL path as given, so it must start with
                                // '/'. The interval is the requested grain such as PT1M, and
                                // metricnames carries the comma list built above.
                                string url = string.Format(
                                    "https://management.azure.com{0}/providers/microsoft.insights/metrics" +
                                    "?api-version=2018-01-01&metricnames={1}&timespan={2}&interval={3}",
                                    resID, metricNames, timespanPart, timeGrain);

                                if (dimension.Length > 0)
                                {
                                    // The dimension must be "name=value". A missing '=' or an
                                    // empty name (index 0) skips only this group and leaves errMsg
                                    // untouched, so the other groups still run and their values
                                    // can still be returned.
                                    int ixEquals = dimension.IndexOf('=');
                                    if (ixEquals <= 0)
                                    {
                                        Request.RecordErrMsg("HandleGetMetricValues",
                                            string.Format("BAD DIMENSION FORMAT: {0}", dimension));
                                        continue;
                                    }
                                    string dimName = dimension.Substring(0, ixEquals);
                                    // Single quotes in the value are doubled for the OData
                                    // literal, so "a'b" becomes 'a''b' and the filter reads "LUN
                                    // eq 'a''b'".
                                    string dimValue = dimension.Substring(ixEquals + 1).Replace("'", "''");
                                    string filterTxt = string.Format("{0} eq '{1}'", dimName, dimValue);
                                    url += "&$filter=" + Uri.EscapeDataString(filterTxt);
                                }
                                // Returns the HTTP status and raw body text; any status outside
                                // 200–299 is treated as a failed request for this group.
                                int httpStatus = ArmGet(armPipeline, url, out string body);
                                if (httpStatus >= 200 && httpStatus < 300)
                                {
                                    var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
                                    if (root.TryGetProperty("value", out var valuesArray))
                                    {
                                        foreach (var obj in valuesArray.EnumerateArray())
                                        {
                                            // Each entry of "value" is one metric; its name.value
                                            // is the metric name Azure echoes back.
                                            var name = obj.GetProperty("name").GetProperty("value").GetString();
                                            string actualName = name;
                                            foreach (AzureMetricValReq oMetric in oList)
                                            {
                                                // The returned name is mapped back to the requested
                                                // spelling, compared without case, so map keys match
                                                // exactly what the server asked for; if no request
                                                // matches, Azure's spelling is kept.
                                                if (string.Equals(oMetric.counter, name, System.StringComparison.OrdinalIgnoreCase))
                                                {
                                                    actualName = oMetric.counter;
                                                    break;
                                                }
                                            }

                                            if (dimension.Length > 0)
                                            {
                                                // Dimensioned values are keyed as name(dimension),
                                                // e.g. "Disk Read Bytes(LUN=0)", so the same metric
                                                // with different dimensions yields separate entries.
                                                actualName = string.Format("{0}({1})", actualName, dimension);
                                            }

                                            if (obj.TryGetProperty("timeseries", out var timeSeries))
                                            {
                                                foreach (var ts in timeSeries.EnumerateArray())
                                                {
                                                    // Get last data point in timeseries
                                                    // Use last, not first, as first is often zeros from 24 hours ago
                                                    // Some timeseries may have most recent datapoint as null
                                                    // In that case, use the last non-null datapoint
                                                    // Use new variables and do not reuse obj, because that breaks
                                                    // rest of enumeration
                                                    if (ts.TryGetProperty("data", out var dataArray))
                                                    {
                                                        JsonElement lastDatapoint = dataArray.EnumerateArray().LastOrDefault(
                                                            p => p.EnumerateObject().Any(f => f.Name != "timeStamp" && f.Value.ValueKind != JsonValueKind.Null));
                                                        // LastOrDefault with no point carrying a value gives a
                                                        // default JsonElement whose ValueKind is Undefined,
                                                        // so such a timeseries adds nothing.
                                                        if (lastDatapoint.ValueKind != JsonValueKind.Undefined)
                                                        {
                                                            // A point without a timeStamp is logged and no entry
                                                            // is written for it.
                                                            string timeStamp = lastDatapoint.TryGetProperty("timeStamp", out var _ts) ? _ts.GetString() : "";
                                                            string data = "";
                                                            // Extract the actual metric value (average, total, maximum, minimum, count)
                                                            if (timeStamp.Length > 0)
                                                            {
                                                                // The first aggregate present wins, in the order
                                                                // average, total, maximum, minimum, count. ToString
                                                                // on a number element gives its JSON text, e.g. 12.5
                                                                // stays "12.5".
                                                                if (lastDatapoint.TryGetProperty("average", out var avgVal))
                                                                    data = avgVal.ToString();
                                                                else if (lastDatapoint.TryGetProperty("total", out var totalVal))
                                                                    data = totalVal.ToString();
                                                                else if (lastDatapoint.TryGetProperty("maximum", out var maxVal))
                                                                    data = maxVal.ToString();
                                                                else if (lastDatapoint.TryGetProperty("minimum", out var minVal))
                                                                    data = minVal.ToString();
                                                                else if (lastDatapoint.TryGetProperty("count", out var countVal))
                                                                    data = countVal.ToString();
                                                                else
                                                                {
                                                                    data = "";
                                                                    Request.RecordErrMsg("HandleGetMetricValues",
                                                                        string.Format("No value returned for metric {0}", name));
                                                                }
                                                                // Assigning through the indexer overwrites, so if
                                                                // several timeseries come back for one name, the
                                                                // last one processed supplies the value. An empty
                                                                // string is stored when the point had no aggregate.
                                                                oValMap[actualName] = data;
                                                            }
                                                            else
                                                            {
                                                                Request.RecordErrMsg("HandleGetMetricValues",
                                                                    string.Format("No timestamp returned for metric {0}", name));
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // A parsed response with a "value" array moves straight to
                                        // the next group, skipping the missing-root error below.
                                        continue;
                                    }
                                    // The loop goes on after this, but a non-empty errMsg makes
                                    // the reply carry only ERR, so values already collected from
                                    // other groups are not sent.
                                    errMsg = "missing root in JSON data";
                                    Request.RecordErrMsg("HandleGetMetricValues", string.Format("bad JSON = {0}", body));
                                }
                                else
                                {
                                    // Each failing group overwrites errMsg, so the reply reports
                                    // the last HTTP failure seen.
                                    errMsg = string.Format("HTTP {0}: {1}", httpStatus, body);
                                    Request.RecordErrMsg("HandleGetMetricValues", string.Format("Request error: {0}", errMsg));
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            // An exception abandons all remaining groups and keeps this token out
                            // of the pool.
                            bReturnToken = false;
                            errMsg = string.Format("Error retrieving metric values.  Err={0}", e1.ToString());
                            Request.RecordErrMsg("HandleGetMetricValues", string.Format("Exception: {0}", errMsg));
                        }
                        if (bReturnToken)
                        {
                            ReturnAccessToken(tenantID, clientID, credential);
                        }
                    }
                }
                else
                {
                    // retDexID is still empty here, so the request ends in the log-and-return-1
                    // path.
                    errMsg = "corrupt XML archive";
                }
            }
            else
            {
                errMsg = string.Format("error connecting to the central server with dexID {0}", dexID);
            }

            // A reply can only be sent once RETDEXID was read; the archive is built fresh for it.
            if (retDexID.Length > 0)
            {
                if ((oValMap.Count == 0) && (errMsg.Length == 0))
                {
                    // Success with no values (every series empty, or every group skipped) is
                    // turned into an error so the caller does not get an empty map.
                    errMsg = "No data available from Azure for the past hour";
                }

                XMLArchive oArchOut = new XMLArchive(eXMLArchiveMode.xamWRITE);

                if (errMsg.Length > 0)
                {
                    // An error reply holds ERR only; the caller reads either ERR or vals, never
                    // both.
                    oArchOut.WriteToArchive("ERR", errMsg);
                    Request.RecordErrMsg("HandleGetMetricValues", string.Format("ERR = {0}", errMsg));
                }
                else
                {
                    oArchOut.WriteToArchive("vals", oValMap);
                }
                
                Request oReq2 = new Request();
                string request2 = "";
                eCode = Request.rrCode.S_SUCCESS;
                // The archive XML is wrapped in DEXID/DATA elements. The PUT result is not
                // checked, so 0 is returned even if delivery failed.
                oReq2.SendRequest(RID_DATA_EXCHANGE_PUT,
                                 string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", retDexID, oArchOut.GetXML()),
                                 ref request2, ref eCode, true, "HandleGetMetricValues");
                return 0;
            }

            // Reached only when no reply target was read; the error goes to the log only.
            Request.RecordErrMsg("HandleGetMetricValues", string.Format("Final ERR = {0}", errMsg));

            return 1;
        }

        #endregion

        #region "Get Metric List"

        /// <summary>
        /// Reads credentials, resource id and two exchange ids from the command line, fetches the
        /// resource's metric definitions, and for each one collects alias, description, unit,
        /// dimension values and the smallest supported time grain. The list goes to DATADEXID as an
        /// archive; any failure sends plain error text to ERRDEXID and returns 1.
        /// </summary>
        public static UInt32 HandleGetMetricListForDevice(Arguments cmdLine, bool bDebugging)
        {
            string tenantID = cmdLine["TENTANTID"];
            string clientID = cmdLine["CLIENTID"];
            string clientSecret = cmdLine["CLIENTSECRET"];
            string errDexID = cmdLine["ERRDEXID"];
            string dataDexID = cmdLine["DATADEXID"];
            string resID = cmdLine["RESID"];

            string errMsg = "";
            List<AzureMetricDef> oList = new List<AzureMetricDef>();
            // With a non-empty errMsg the whole query is skipped and the error text is sent to
            // ERRDEXID.
            var credential = GetAccessToken(tenantID, clientID, clientSecret, ref errMsg);

            if (errMsg.Length == 0)
            {
                bool bReturnToken = true;

                var armPipeline = CreateArmPipeline(credential);
                try
                {
                    // Lists every metric the resource exposes; the response's "value" array holds
                    // one definition per metric.
                    string url = string.Format("https://management.azure.com{0}/providers/microsoft.insights/metricDefinitions?api-version=2018-01-01", resID);
                    int httpStatus = ArmGet(armPipeline, url, out string body);
                    if (httpStatus >= 200 && httpStatus < 300)
                    {
                        var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
                        if (root.TryGetProperty("value", out var valuesArray))
                        {
                            foreach (var obj in valuesArray.EnumerateArray())
                            {
                                // dig into value and localized value
                                if (obj.TryGetProperty("name", out var nameObj))
                                {
                                    if (nameObj.TryGetProperty("value", out var valObj))
                                    {
                                        // name.value is the metric's identifier used later in
                                        // metric queries, and name.localizedValue becomes the
                                        // alias.
                                        string metricName = valObj.GetString();
                                        string alias = "";
                                        if (nameObj.TryGetProperty("localizedValue", out var aliasObj))
                                        {
                                            alias = aliasObj.GetString();
                                        }

                                        string description = "";
                                        if (obj.TryGetProperty("displayDescription", out var descObj))
                                        {
                                            description = descObj.ToString();
                                        }

                                        string unit = "";
                                        if (obj.TryGetProperty("unit", out var unitObj))
                                        {
                                            unit = unitObj.ToString();
                                        }

                                        Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
                                        string isDimReq = "";
                                        if (obj.TryGetProperty("isDimensionRequired", out var isDimReqObj))
                                        {
                                            // For a JSON boolean, ToString yields "True" or
                                            // "False". A missing property leaves "", which is not
                                            // "False", so such metrics are treated like ones that
                                            // require dimensions.
                                            isDimReq = isDimReqObj.ToString();
                                        }
                                        if (isDimReq != "False")
                                        {
                                            if (obj.TryGetProperty("dimensions", out var dimensions))
                                            {
                                                foreach (var dimension in dimensions.EnumerateArray())
                                                {
                                                    string dimName = "";
                                                    if (dimension.TryGetProperty("value", out var dim))
                                                    {
                                                        dimName = dim.ToString();
                                                        // One metadata request per dimension, merged into
                                                        // dict without duplicate values. Lookups that fail
                                                        // just contribute nothing.
                                                        Dictionary<string, List<string>> oDimVals = GetDimensions(armPipeline, metricName, resID, dimName);
                                                        foreach (var key_name in oDimVals.Keys)
                                                        {
                                                            if (!dict.ContainsKey(key_name))
                                                            {
                                                                dict.Add(key_name, new List<string>());
                                                            }
                                                            foreach (var val in oDimVals[key_name])
                                                            {
                                                                if (!dict[key_name].Contains(val))
                                                                {
                                                                    dict[key_name].Add(val);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Only reached when a "dimensions" array exists; a
                                                // metric that needs dimensions but has no known
                                                // values is dropped, while one without a
                                                // "dimensions" property is kept with an empty map.
                                                if (dict.Count == 0)
                                                {
                                                    Request.RecordErrMsg("HandleGetMetricListForDevice",
                                                        string.Format("Metric {0} requires dimensions, but none are available, so not returning metric", metricName));
                                                    continue;
                                                }
                                            }
                                        }
                                        // populate supported timegrains

                                        string smallestTimeVal = "PT1M";

                                        // Picks the shortest "PT..." grain, starting from a
                                        // ceiling of 144000 minutes; if no grain is parsed the
                                        // default PT1M is kept.
                                        if (obj.TryGetProperty("metricAvailabilities", out var oAvail))
                                        {
                                            int numMin = 144000;

                                            foreach (var oElem in oAvail.EnumerateArray())
                                            {
                                                if (oElem.TryGetProperty("timeGrain", out var oTimeGrain))
                                                {
                                                    string secVal = oTimeGrain.ToString();

                                                    if (secVal.IndexOf("PT") == 0)
                                                    {
                                                        // The last character is the unit and the text
                                                        // between "PT" and it is the count: "PT5M" gives 'M'
                                                        // and "5" (5 minutes), "PT1H" gives 60, "PT6H" gives
                                                        // 360.
                                                        char chUnit = secVal[secVal.Length - 1];
                                                        int intVal = 0;
                                                        int.TryParse(secVal.Substring(2, secVal.Length - 3), out intVal);

                                                        int numMinutes = 0;
                                                        // A unit other than D, H or M, or a count that does
                                                        // not parse, leaves numMinutes at 0, which beats any
                                                        // positive grain, so that grain string is chosen.
                                                        switch (chUnit)
                                                        {
                                                            case 'D':
                                                                numMinutes = intVal * 24 * 60;
                                                                break;
                                                            case 'H':
                                                                numMinutes = intVal * 60;
                                                                break;
                                                            case 'M':
                                                                numMinutes = intVal;
                                                                break;
                                                        }

                                                        if (numMinutes < numMin)
                                                        {
                                                            numMin = numMinutes;
                                                            smallestTimeVal = secVal;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // now add to return list

                                        var nuObj = new AzureMetricDef();
                                        // A metric reaches the list only when it has a name.value
                                        // and survived the dimension check.
                                        nuObj.alias = alias;
                                        nuObj.name = metricName;
                                        nuObj.smallestTimeVal = smallestTimeVal;
                                        nuObj.unit = unit;
                                        nuObj.description = description;
                                        nuObj.dimensions = dict;

                                        oList.Add(nuObj);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Here, unlike the metric-value handler, an unusable response also
                            // keeps the token out of the pool.
                            errMsg = string.Format("Missing root element.  Response={0}", body);
                            bReturnToken = false;
                        }
                    }
                    else
                    {
                        errMsg = string.Format("HTTP {0}: {1}", httpStatus, body);
                        bReturnToken = false;
                    }
                }
                catch (Exception e1)
                {
                    bReturnToken = false;
                    errMsg = string.Format("Error retrieving metrics.  Err={0}", e1.ToString());
                    Request.RecordErrMsg("HandleGetMetricsListForDevice", string.Format("Exception: {0}", errMsg));
                }

                if (bReturnToken)
                {
                    ReturnAccessToken(tenantID, clientID, credential);
                }
            }

            // Errors are sent as raw text, not as an archive, with DATA holding errMsg directly.
            if (errMsg.Length > 0)
            {
                Request oReq2 = new Request();
                string request2 = "";
                Request.rrCode eCode2 = Request.rrCode.S_SUCCESS;
                oReq2.SendRequest(RID_DATA_EXCHANGE_PUT,
                                string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", errDexID, errMsg),
                                ref request2, ref eCode2, true, "HandleGetMetricListForDevice");
                return 1;
            }

            XMLArchive oArchOut = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // The reader must follow this layout: count, then per metric name, alias, desc, unit,
            // smPer, dimCount, then dimCount pairs of key and its value array.
            oArchOut.WriteToArchive("count", oList.Count);

            foreach (AzureMetricDef elem in oList)
            {
                oArchOut.WriteToArchive("name", elem.name);
                oArchOut.WriteToArchive("alias", elem.alias);
                oArchOut.WriteToArchive("desc", elem.description);
                oArchOut.WriteToArchive("unit", elem.unit);
                oArchOut.WriteToArchive("smPer", elem.smallestTimeVal);
                oArchOut.WriteToArchive("dimCount", elem.dimensions.Count);

                // write out a key and it's values
                foreach (string key in elem.dimensions.Keys)
                {
                    oArchOut.WriteToArchive("key", key);
                    oArchOut.WriteToArchive("vals", elem.dimensions[key].ToArray());
                }
            }

            Request oReq3 = new Request();
            string request = "";
            Request.rrCode eCode = Request.rrCode.S_SUCCESS;

            // The PUT result is not checked; 0 is returned once the archive has been sent.
            oReq3.SendRequest(RID_DATA_EXCHANGE_PUT, string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dataDexID, oArchOut.GetXML()), ref request, ref eCode, true, "HandleGetMetricListForDevice");
            return 0;
        }

        // this call is extremely difficult in that there are millions of unique dimened metrics to choose from
        // e.g., in azure availability metrics by time interval exist for many dimensions like storage account location etc.
        // The API therefore requires a time interval even if it isn't evaluated.
        // Coded demonstrating use with the metric examples showing dimensions are given in the MS doc
        // https://learn.microsoft.com/en-us/azure/azure-monitor/reference/supported-metrics/microsoft-compute-virtualmachines-metrics
        static Dictionary<string, List<string>> GetDimensions(HttpPipeline armPipeline, string metricName, string resourceID, string dimensionName)
        {
            // Returns the known values of one dimension of one metric, keyed by dimensionName as
            // passed in. On any failure it logs and returns an empty or partial map rather than
            // throwing, so callers only need to test whether it has entries.
            Dictionary<string, List<string>> retDict = new Dictionary<string, List<string>>();

            // A resource id of the form /subscriptions/S/resourceGroups/G/providers/N/T/R splits
            // into "", "subscriptions", S, "resourceGroups", G, "providers", N, T, R, so indexes
            // 2, 4, 6, 7 and 8 give S, G, N, T and R; fewer than 9 parts returns an empty map.
            string[] parts = resourceID.Split(new char[] { '/' });

            if (parts.Length < 9)
            {
                Request.RecordErrMsg("GetDimensions", string.Format("Bad resourceID: [{0}]", resourceID));
                return (retDict);
            }

            string subscriptionId = parts[2];
            string resourceGroupName = parts[4];
            string providerNamespace = parts[6];
            string resourceType = parts[7];
            string resourceName = parts[8];

            DateTime oEndTime = DateTime.UtcNow;
            DateTime oStartTime = oEndTime.AddMinutes(-65);
            string timespanPart = Uri.EscapeDataString(
                string.Format("{0}/{1}", oStartTime.ToString("o"), oEndTime.ToString("o")));
            // The filter "name eq '*'" asks for every value of the dimension, and
            // resultType=metadata in the query below returns the dimension values without data
            // points.
            string filter = Uri.EscapeDataString(string.Format("{0} eq '*'", dimensionName));

            try
            {
                string url = string.Format(
                    "https://management.azure.com/subscriptions/{0}/resourceGroups/{1}" +
                    "/providers/{2}/{3}/{4}/providers/microsoft.insights/metrics" +
                    "?metricnames={5}&timespan={6}&$filter={7}&resultType=metadata" +
                    "&api-version=2024-02-01",
                    subscriptionId, resourceGroupName, providerNamespace, resourceType, resourceName,
                    metricName, timespanPart, filter);

                int httpStatus = ArmGet(armPipeline, url, out string body);
                if (httpStatus >= 200 && httpStatus < 300)
                {
                    var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
                    if (root.TryGetProperty("value", out var valuesArray))
                    {
                        foreach (var metric in valuesArray.EnumerateArray())
                        {
                            if (metric.TryGetProperty("timeseries", out var timeseriesArray))
                            {
                                foreach (var ts in timeseriesArray.EnumerateArray())
                                {
                                    if (ts.TryGetProperty("metadatavalues", out var metadataValues))
                                    {
                                        foreach (var md in metadataValues.EnumerateArray())
                                        {
                                            string name = "";
                                            // Each timeseries lists its dimension name/value
                                            // pairs; only the pair whose name matches
                                            // dimensionName, compared without case, is used, after
                                            // which the rest of that list is skipped.
                                            if (md.TryGetProperty("name", out var mdName) && mdName.TryGetProperty("value", out var mdValue))
                                            {
                                                name = mdValue.ToString();
                                            }
                                            if (string.Equals(name, dimensionName, System.StringComparison.OrdinalIgnoreCase))
                                            {
                                                string val = "";
                                                if (md.TryGetProperty("value", out var val_elem))
                                                {
                                                    val = val_elem.ToString();
                                                }
                                                // Empty values are not stored, and each value is
                                                // added once even if many timeseries repeat it.
                                                if (val.Length > 0)
                                                {
                                                    if (!retDict.ContainsKey(dimensionName))
                                                    {
                                                        retDict.Add(dimensionName, new List<string>());
                                                    }
                                                    if (!retDict[dimensionName].Contains(val))
                                                    {
                                                        retDict[dimensionName].Add(val);
                                                    }
                                                }
                                                break;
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
                    // Non-2xx responses are logged with the status and body and give an empty
                    // result.
                    Request.RecordErrMsg("GetDimensions",
                        string.Format("Error for metric {0}, dimension{1}: HTTP {2} {3}",
                            metricName, dimensionName, httpStatus, body));
                }
            }
            catch (System.Exception e1)
            {
                string msgTxt = e1.ToString();
                Request.RecordErrMsg("GetDimensions", string.Format("Error for metric {0}, dimension{1}: {2}",
                    metricName, dimensionName, msgTxt));
            }
            return (retDict);
        }

        #endregion

        #region "Get Resource List"
        /// <summary>
        /// Lists every resource with an id and name across all subscriptions the credentials can
        /// see, using the ARM SDK with its own credential rather than the token pool. The archive
        /// goes to DATADEXID; any exception sends its text to ERRDEXID and returns 1.
        /// </summary>
        public static UInt32 HandleGetResourceListForCreds(Arguments cmdLine, bool bDebugging)
        {
            string tenantID = cmdLine["TENTANTID"];
            string clientID = cmdLine["CLIENTID"];
            string clientSecret = cmdLine["CLIENTSECRET"];
            string errDexID = cmdLine["ERRDEXID"];
            string dataDexID = cmdLine["DATADEXID"];

            try
            {
                var credential = new ClientSecretCredential(tenantID, clientID, clientSecret);
                var armClient = new ArmClient(credential);
                List<GenericResource> oList = new List<GenericResource>();
                XMLArchive oArchOut = new XMLArchive(eXMLArchiveMode.xamWRITE);

                var subscriptions = armClient.GetSubscriptions().GetAll();
                Request.RecordErrMsg("HandleGetResourceListForCreds",
                        string.Format("Retrieved {0} subscriptions to iterate through",
                        subscriptions.Count()));
                Dictionary<string, string> oSubID2Name = new Dictionary<string, string>();

                foreach (var subscription in subscriptions)
                {
                    // For a subscription resource the id's Name is the subscription id itself, so
                    // the display name from the loaded data is preferred when available, and the
                    // id is used when the result is empty.
                    string subName = subscription.Id.Name;
                    if (subscription.Id.Name == subscription.Id.SubscriptionId)
                    {
                        if (subscription.HasData)
                        {
                            subName = subscription.Data.DisplayName;
                        }
                    }
                    if (subName.Length == 0)
                    {
                        subName = subscription.Id.SubscriptionId;
                    }

                    oSubID2Name[subscription.Id.SubscriptionId] = subName;

                    // Every resource group of every subscription is walked, so the number of calls
                    // grows with the number of groups.
                    foreach (var resourceGroup in subscription.GetResourceGroups())
                    {
                        foreach (var resource in resourceGroup.GetGenericResources())
                        {
                            oList.Add(resource);
                        }
                    }
                }

                // write only resources with ID and name

                int numRes = 0;
                // Counted first because rcount must be written before the entries; the filter here
                // must stay the same as the one in the writing loop below, or the count and
                // entries disagree.
                foreach (var resource in oList)
                {
                    if (null != resource.Data.Id)
                    {
                        if (null != resource.Data.Name)
                        {
                            numRes++;
                        }
                    }
                }

                oArchOut.WriteToArchive("rcount", numRes);

                foreach (var resource in oList)
                {
                    if (null != resource.Data.Id)
                    {
                        if (null != resource.Data.Name)
                        {
                            // Each resource writes id, kind, name, loc, group, subID and subName
                            // in this order, with an empty kind and "global" standing in for
                            // missing values.
                            oArchOut.WriteToArchive("id", (string)resource.Data.Id);
                            oArchOut.WriteToArchive("kind", resource.Data.Kind == null ? "" : resource.Data.Kind);
                            oArchOut.WriteToArchive("name", resource.Data.Name);
                            oArchOut.WriteToArchive("loc", resource.Data.Location.DisplayName == null ? "global" : resource.Data.Location.DisplayName);
                            oArchOut.WriteToArchive("group", resource.Data.Id.ResourceGroupName);
                            oArchOut.WriteToArchive("subID", resource.Data.Id.SubscriptionId);
                            // Falls back to "Sub-" plus the id when the subscription was not seen
                            // in the walk above.
                            string subName = string.Format("Sub-{0}", resource.Data.Id.SubscriptionId);
                            if (oSubID2Name.ContainsKey(resource.Data.Id.SubscriptionId))
                            {
                                subName = oSubID2Name[resource.Data.Id.SubscriptionId];
                            }
                            oArchOut.WriteToArchive("subName", subName);
                        }
                    }
                }

                Request oReq = new Request();
                string request = "";
                Request.rrCode eCode = Request.rrCode.S_SUCCESS;

                oReq.SendRequest(RID_DATA_EXCHANGE_PUT, string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dataDexID, oArchOut.GetXML()), ref request, ref eCode, true, "HandleGetResourceListForCreds");
                return 0;
            }
            catch (Exception e1)
            {
                // Any failure, including a rejected credential or a paging error, is reported as
                // the exception's full text.
                string msgTxt = e1.ToString();
                Request.RecordErrMsg("HandleGetResourceListForCreds", string.Format("Exception: {0}", msgTxt));

                Request oReq = new Request();
                string request = "";
                Request.rrCode eCode = Request.rrCode.S_SUCCESS;
                oReq.SendRequest(RID_DATA_EXCHANGE_PUT,
                                 string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", errDexID, msgTxt),
                                 ref request, ref eCode, true, "HandleGetResourceListForCreds");
                return 1;
            }
        }

        #endregion

        #region "validate credentials

        /// <summary>
        /// Reports success by return code only; on failure the error text also goes to ERRDEXID. If
        /// the pool already holds a token for this tenant and client with more than 30 minutes
        /// left, that token counts as success and no sign-in with the given secret takes place.
        /// </summary>
        public static UInt32 HandleVerifyAzureCreds(Arguments cmdLine, bool bDebugging)
        {
            string tenantID = cmdLine["TENTANTID"];
            string clientID = cmdLine["CLIENTID"];
            string clientSecret = cmdLine["CLIENTSECRET"];
            string errDexID = cmdLine["ERRDEXID"];

            string errMsg = "";
            var credential = GetAccessToken(tenantID, clientID, clientSecret, ref errMsg);

            if (errMsg.Length > 0)
            {
                Request oReq2 = new Request();
                string request2 = "";
                Request.rrCode eCode2 = Request.rrCode.S_SUCCESS;
                oReq2.SendRequest(RID_DATA_EXCHANGE_PUT,
                                 string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", errDexID, errMsg),
                                 ref request2, ref eCode2, true, "HandleVerifyAzureCreds");
                return 1;
            }

            // The token just obtained is put into the pool so later handlers for the same tenant
            // and client can use it.
            ReturnAccessToken(tenantID, clientID, credential);

            return 0;
        }
        #endregion

        #region "Access Token pool"

        // There is probably no need for this, but we are going to relatively heavily hit
        //  the Azure API, so let's store here and reuse unexpired tokens regardless of thread

        static HttpPipeline CreateArmPipeline(AccessToken token)
        {
            // The bearer policy asks PooledTokenCredential for a token, which always gives back
            // the given one, so every request on this pipeline carries that token unchanged for
            // the pipeline's lifetime; GetAccessToken only hands out tokens with over 30 minutes
            // left.
            var options = new ArmRestClientOptions();
            var policy = new BearerTokenAuthenticationPolicy(new PooledTokenCredential(token), "https://management.azure.com/.default");
            return HttpPipelineBuilder.Build(options, policy);
        }

        /// <summary>
        /// Sends one synchronous GET with Accept-Language "en" and returns the status code and body
        /// text. Error statuses are returned for the caller to classify by the 200–299 range, while
        /// transport failures surface as exceptions that the callers catch.
        /// </summary>
        static int ArmGet(HttpPipeline armPipeline, string url, out string body)
        {
            using var msg = armPipeline.CreateMessage();
            msg.Request.Method = RequestMethod.Get;
            msg.Request.Uri.Reset(new Uri(url));
            msg.Request.Headers.Add("Accept-Language", "en");
            armPipeline.Send(msg, CancellationToken.None);
            body = msg.Response.Content.ToString();
            return msg.Response.Status;
        }

        /// <summary>
        /// Pool of tokens per "tenant|client" key, shared by all threads and guarded by locking on
        /// the dictionary itself. Tokens are taken from the front of each list and returned to the
        /// end.
        /// </summary>
        private static Dictionary<string, List<AccessToken>> sTokenList = new Dictionary<string, List<AccessToken>>();

        static void ReturnAccessToken(string tenantID, string clientID, AccessToken acto)
        {
            // Any token handed back is appended, whether it came from the pool or from a fresh
            // sign-in.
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
        /// Takes pooled tokens from the front of the list until one has more than 30 minutes left;
        /// tokens that fail this test are removed and not put back. For example, a token with 45
        /// minutes left is returned, while one with 20 minutes left is discarded and the next is
        /// checked. If the list runs out, a new token is requested for the ARM scope. On failure
        /// errMsg gets the exception text, and the returned token must not be used.
        /// </summary>
        static AccessToken GetAccessToken(string tenantID, string clientID, string clientSecret, ref string errMsg)
        {
            // searches in token map
            string key = TokenMapKey(tenantID, clientID);

            errMsg = "";
            // Default token returned on failure if nothing was taken from the pool; otherwise the
            // last discarded token is returned.
            AccessToken checkToken = new AccessToken();

            while (true)
            {
                // The lock is taken once per token examined, so other threads can return or take
                // tokens between checks.
                lock (sTokenList)
                {
                    if (!sTokenList.ContainsKey(key))
                    {
                        break;
                    }
                    if (sTokenList[key].Count == 0)
                    {
                        break;
                    }

                    checkToken = sTokenList[key][0];
                    sTokenList[key].RemoveAt(0);
                    // DateTime.Now converts implicitly to a DateTimeOffset with the local offset,
                    // so it is compared with ExpiresOn as the same moment in time.
                    DateTime checkTime = DateTime.Now;

                    // check time limit
                    if (checkTime < checkToken.ExpiresOn)
                    {
                        var timeDifference = checkToken.ExpiresOn - checkTime;
                        if (timeDifference.TotalMinutes > 30.0)
                        {
                            // plenty of time left on token
                            return checkToken;
                        }
                    }
                }
            }

            // If we're here, no usable token could be gotten from the token pool
            // reload token
            var credential = new ClientSecretCredential(tenantID, clientID, clientSecret);

            try
            {
                // A freshly issued token is not added to the pool here; the caller adds it through
                // ReturnAccessToken once its work has finished.
                var tokenResponse = credential.GetToken(
                    new TokenRequestContext(new[] { "https://management.azure.com/.default" }));

                return (tokenResponse);
            }
            catch (Azure.Identity.AuthenticationFailedException e2)
            {
                // Rejected tenant, client or secret land here; both catch blocks set errMsg the
                // same way and differ only in the log tag.
                errMsg = e2.ToString();
                Request.RecordErrMsg("GetAccessToken", string.Format("Exception: {0}", errMsg));
                return (checkToken);
            }
            catch (Exception e1)
            {
                errMsg = e1.ToString();
                Request.RecordErrMsg("GetAccessToken[2]", string.Format("Exception: {0}", errMsg));
                return (checkToken);
            }
        }

        /// <summary>
        /// The secret is not part of the key, so tokens pooled for a tenant and client are reused
        /// whatever secret a later call passes; e.g. tenant "t1" and client "c1" give "t1|c1".
        /// </summary>
        static string TokenMapKey(string tenantID, string clientID)
        {
            return String.Format("{0}|{1}", tenantID, clientID);
        }

        /// <summary>
        /// Client options with telemetry turned off; the rest of the pipeline settings stay at
        /// their defaults.
        /// </summary>
        private sealed class ArmRestClientOptions : ClientOptions
        {
            public ArmRestClientOptions()
            {
                Diagnostics.IsTelemetryEnabled = false;
            }
        }

        /// <summary>
        /// Token source that always yields the one token it was built with, for any scope and
        /// without refreshing it, letting a pooled token plug into the bearer authentication
        /// policy.
        /// </summary>
        private sealed class PooledTokenCredential : TokenCredential
        {
            private readonly AccessToken m_token;

            public PooledTokenCredential(AccessToken token)
            {
                m_token = token;
            }

            public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
            {
                return m_token;
            }

            public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
            {
                return new ValueTask<AccessToken>(m_token);
            }
        }

        #endregion
    }
}
