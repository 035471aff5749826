/*
 * Implements command handlers that take AWS keys and a region from parsed arguments, call
 * CloudWatch, Resource Groups Tagging or STS, and pass results back through data-exchange slots
 * via ReqRespDNClient.Request. Each region-based handler resolves the region the same way: first
 * by system name, then by display name, returning 2 if neither matches. Results go out as a
 * RID_DATA_EXCHANGE_PUT request to the slot named in the arguments. Failures are logged with
 * Request.RecordErrMsg and either mapped to return code 1 on one specific HResult or sent as text
 * with return code 3. Each handler builds its own client in a using declaration, so handlers share
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommandLine.Utility;
using ReqRespDNClient;

using Amazon;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.ResourceGroupsTaggingAPI;
using Amazon.ResourceGroupsTaggingAPI.Model;
using Amazon.SecurityToken;
using System.Runtime.CompilerServices;
using Amazon.SecurityToken.Model;



namespace PelleRa
{
    class AWSQuery
    {
        #region Command Constants

        /// <summary>
        /// Request identifiers passed as the first argument to Request.SendRequest; the handlers
        /// here pass RID_DATA_EXCHANGE_GET to read query lines from a slot and
        /// RID_DATA_EXCHANGE_PUT to write results or error text to a slot.
        /// </summary>
        private const int RID_PING_HOST = 6;
        private const int RID_CLIENT_LOGIN = 30;
        private const int RID_SECURE_PING_HOST = 32;
        private const int RID_DATA_EXCHANGE_PUT = 34;
        private const int RID_DATA_EXCHANGE_GET = 35;
        private const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;
        private const int RID_GET_MONITOR_STATUS = 202;
        private const int RID_SEND_DEVICE_PROPS = 232;
        private const int RID_PS_GETSTATID = 248;
        private const int RID_PS_RECORDSTAT = 249;
        private const int RID_PS_GETSCRIPTDATA = 250;
        private const int RID_PS_STORESCRIPTDATA = 251;
        private const int RID_SEND_EMAIL = 252;
        private const int RID_GET_CUSTOM_PROP = 278;
        private const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
        private const int RID_SET_CUSTOM_PROP = 325;
        private const int RID_TO_LOG = 350;
        private const int RID_RUN_ACTION = 383;
        private const int RID_SET_MONITOR_STATUS = 412;
        #endregion

        //Command 144 - Get AWS CloudWatch Metric Values
        //Arguments: "USER=<USER>|PASS=<PASS>|REGION=<REGION>|ERRDEXID=<ERRDEXID>|INDEXID=<INDEXID>|OUTDEXID=<OUTDEXID>|"
        //Return:
        //   0  - Success
        //   1  - Invalid Credentials
        //   2  - Invalid Region
        //   3  - Server exception (SB_API_CUSTOM_ERROR)

        public static uint HandleGetCloudWatchMetricValues(Arguments cmdLine, bool bDebugging)
        {
            // USER and PASS become the access key and secret key of BasicAWSCredentials; ERRDEXID,
            // INDEXID and OUTDEXID name the slots for error text, for the query lines read below
            // and for the results.
            string inKey = cmdLine["USER"];
            string inSKey = cmdLine["PASS"];
            string inRegion = cmdLine["REGION"];
            string inErrDexID = cmdLine["ERRDEXID"];
            string inIndexID = cmdLine["INDEXID"];
            string inOutdexID = cmdLine["OUTDEXID"];
            RegionEndpoint pointedServer = null;

            //Get server point
            try
            {
                // An exception from the system-name lookup is swallowed so the display-name search
                // below still runs.
                pointedServer = RegionEndpoint.GetBySystemName(inRegion);
            }
            catch (Exception)
            {
            }

            if (pointedServer == null)
            {
                foreach (RegionEndpoint r in RegionEndpoint.EnumerableAllRegions)
                {
                    // Exact, case-sensitive match against each region's display name; the first
                    // match wins.
                    if (inRegion == r.DisplayName)
                    {
                        pointedServer = r;
                        break;
                    }
                }
            }

            if (pointedServer == null)
            {
                // Returned before any credentials are used, so a bad region is never reported as
                // bad credentials.
                return 2;
            }

            // Sample period in seconds, used for the time window only if no query line supplies
            // its own period.
            int smallestTimeVal = 300;
            { //get metric and dimension values
                string sResponse = "";
                ReqRespDNClient.Request.rrCode callerr = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                ReqRespDNClient.Request dnReq = new Request();
                // Reads the query definitions from the INDEXID slot into sResponse as
                // newline-separated lines; an empty reply splits into one empty line, which the
                // field-count check below skips.
                dnReq.SendRequest(RID_DATA_EXCHANGE_GET,
                    string.Format("<DEXID>{0}</DEXID>", inIndexID), ref sResponse, ref callerr, true, "HandleGetCloudWatchMetricValues");

                string[] QueryList = sResponse.Split('\n');
                // Rounds down to whole minutes: 300 / 60 * 60 stays 300, while 90 would become 60
                // and anything under 60 becomes 0, which the next check raises to 60.
                smallestTimeVal = ((smallestTimeVal / 60) * 60);
                if (smallestTimeVal == 0)
                {
                    smallestTimeVal = 60;
                }

                try
                {
                    using AmazonCloudWatchClient clnt = new AmazonCloudWatchClient(new Amazon.Runtime.BasicAWSCredentials(inKey, inSKey), pointedServer);

                    GetMetricDataRequest req = new GetMetricDataRequest();
                    // Newest datapoint first, so Values[0] in each result below is the most recent
                    // sample in the window.
                    req.ScanBy = ScanBy.TimestampDescending;
                    req.MaxDatapoints = 10000;

                    foreach (string Line in QueryList)
                    {
                        // Fields are separated by the 0x01 control character; lines with fewer
                        // than eight fields, such as a trailing empty line, are ignored.
                        string[] fields = Line.Split('\x01');
                        if (fields.Length >= 8)
                        {  //0 = Dimension name, 1 = Dimension value, 2 = metric name,  3 = namespace, 4 = unit of time, 5 = metric ID, 6 = metric Stat,  7 = dimensions
                            // Column 4 is in minutes and becomes seconds for Period, e.g. "5"
                            // gives 300; a non-numeric value throws and ends in the catch with
                            // return code 3. Each accepted line overwrites smallestTimeVal, so the
                            // last one sets the time window below.
                            smallestTimeVal = (Convert.ToInt32(fields[4]) * 60);

                            MetricDataQuery query = new MetricDataQuery();
                            query.ReturnData = true;
                            // The ID from column 5 is echoed back on the matching MetricDataResult
                            // and becomes the key of its output line.
                            query.Id = fields[5];
                            query.MetricStat = new MetricStat();
                            query.MetricStat.Metric = new Metric();
                            query.MetricStat.Metric.MetricName = fields[2];
                            query.MetricStat.Metric.Namespace = fields[3];
                            query.MetricStat.Period = smallestTimeVal; //Defines sample rate in seconds;
                            query.MetricStat.Stat = fields[6];
                            query.MetricStat.Metric.Dimensions = new List<Amazon.CloudWatch.Model.Dimension>();

                            Dimension dim = new Dimension();
                            dim.Name = fields[0]; //Dimension Key
                            dim.Value = fields[1]; //Dimension  Value
                            query.MetricStat.Metric.Dimensions.Add(dim);

                            string multiValDims = fields[7];
                            // Extra dimensions are added only when column 7 starts with DIM: and
                            // is longer than five characters, e.g. "DIM:a=b|c=d" passes "a=b|c=d"
                            // on.
                            if ((multiValDims.Length > 5) && (multiValDims.Substring(0, 4) == "DIM:"))
                            {  //Requests for more than one specific dimension value must use DIM:
                                AddExtraDimensions(multiValDims.Substring(4), query);
                            }

                            req.MetricDataQueries.Add(query);
                        }
                    }
                    req.EndTimeUtc = DateTime.UtcNow;
                    // The window reaches three periods back from now: a 300-second period asks for
                    // the last 900 seconds.
                    req.StartTimeUtc = DateTime.UtcNow - new TimeSpan(0, 0, 0, smallestTimeVal * 3); //both start and end must be at least (MetricStat.Period * 2)

                    StringBuilder builder = new StringBuilder();
                    {  //builder ouput order must match query order
                        GetMetricDataResponse rslt;
                        do
                        {
                            // Results are appended page by page in the order returned, and the
                            // request is reissued with the returned NextToken until none comes
                            // back.
                            rslt = clnt.GetMetricData(req);
                            foreach (MetricDataResult result in rslt.MetricDataResults)
                            {
                                // Only the newest value is reported; a result with no datapoints
                                // is written as -0 so every ID still gets a line.
                                if (result.Values.Count > 0)
                                    builder.AppendFormat("{0}={1}\n", result.Id, result.Values[0]);
                                else 
                                    builder.AppendFormat("{0}=-0\n", result.Id);
                            }
                            req.NextToken = rslt.NextToken;

                        } while (req.NextToken != null); //null means no more pages
                    }

                    //Output results - Send log message 
                    ReqRespDNClient.Request req3 = new Request();
                    string rErr3 = "";
                    ReqRespDNClient.Request.rrCode err3 = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                    // The Id=value lines go to the OUTDEXID slot; the reply in rErr3 and err3 is
                    // not inspected and 0 is returned either way.
                    req3.SendRequest(RID_DATA_EXCHANGE_PUT,
                        string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                            , inOutdexID, builder.ToString()), ref rErr3, ref err3, true, "HandleGetCloudWatchMetricValues");
                    return 0;
                }
                catch (System.Exception ex)
                { 
                    // Every exception is logged with its stack trace before it is classified.
                    Request.RecordErrMsg("HandleGetCloudWatchMetricValues", string.Format("Exception: {0}, {1}", ex.Message, ex.StackTrace));
                    // Only this exact HResult maps to return code 1, and in that case nothing is
                    // written to the error slot.
                    if (-2146233088 == ex.HResult)
                    {  //Login failed - Obsfucate other exceptions as 'Bad credentials'
                        return 1;
                    }

                    //Indicate some other server exception to script
                    ReqRespDNClient.Request req = new Request();
                    string rErr = "";
                    ReqRespDNClient.Request.rrCode err = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                    // Any other failure sends the exception message to the ERRDEXID slot for the
                    // calling script and returns 3.
                    req.SendRequest(RID_DATA_EXCHANGE_PUT,
                        string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                            , inErrDexID, ex.Message), ref rErr, ref err, true, "HandleGetCloudWatchMetricValues");
                    return 3;
                }
            }
        }//HandleGetCloudWatchMetricValues

        /// <summary>
        /// Appends dimensions, parsed from pipe-separated key=value pairs, after the dimension
        /// already taken from columns 0 and 1. A pair must split into exactly two parts on '=', so
        /// "a=b|c|x=y=z" adds only a=b; empty input adds nothing.
        /// </summary>
        private static void AddExtraDimensions(string dimStr, MetricDataQuery query)
        {
            //dimStr = "k1=v1|k2=v2|k3=v3...","query is the query to add dimensions to
            string[] dimPairs = dimStr.Split('|');
            foreach (string dimPair in dimPairs)
            {
                string[] dims = dimPair.Split('=');
                if (dims.Length == 2)
                {
                    Dimension dim = new Dimension();
                    dim.Name = dims[0];
                    dim.Value = dims[1];
                    query.MetricStat.Metric.Dimensions.Add(dim);
                }
            }
        }

        //Command 143 - Get CloudWatch Metrics Available
        //Arguments: "USER=<USER>|PASS=<PASS>|REGION=<REGION>|ERRDEXID=<ERRDEXID>|DEXID=<DEXID>|"
        //DataExchangeID is the slot the command will write CSV replies to for parsing by the calling script  
        //Return:      
        //   0  - Success
        //   1  - Invalid Credentials - normal condition indicates credentials need to be updated
        //   2  - Invalid Region
        //   3  - Server exception (SB_API_CUSTOM_ERROR)

        public static uint HandleGetCloudWatchMetrics(Arguments cmdLine, bool bDebugging)
        {
            // DEXID receives the tab-separated metric list on success; ERRDEXID receives the
            // exception message on failure.
            string inKey = cmdLine["USER"];
            string inSKey = cmdLine["PASS"];
            string inRegion = cmdLine["REGION"];
            string inErrDexID = cmdLine["ERRDEXID"];
            string inDexID = cmdLine["DEXID"];
            RegionEndpoint pointedServer = null;

            //Get server point
            try
            {
                pointedServer = RegionEndpoint.GetBySystemName(inRegion);
            }
            catch (Exception)
            {
                // Here a failed system-name lookup is logged before the display-name fallback is
                // tried.
                Request.RecordErrMsg("HandleGetCloudWatchMetrics", string.Format("Bad Region [{0}].   Will try lookup", inRegion));

            }

            if (pointedServer == null)
            {
                foreach (RegionEndpoint r in RegionEndpoint.EnumerableAllRegions)
                {
                    if (inRegion == r.DisplayName)
                    {
                        pointedServer = r;
                        break;
                    }
                }
            }

            if (pointedServer == null)
            {
                Request.RecordErrMsg("HandleGetCloudWatchMetrics", string.Format("Bad Region [{0}].", inRegion));
                return 2;
            }

            try
            {


                using AmazonCloudWatchClient clnt = new AmazonCloudWatchClient(new Amazon.Runtime.BasicAWSCredentials(inKey, inSKey), pointedServer);
                ListMetricsRequest req = new ListMetricsRequest();

                List<Metric> allMetrics = new List<Metric>();

                // Pages through ListMetrics until the token comes back null or empty, holding
                // every metric in memory before any output is built.
                do
                {
                    ListMetricsResponse rslt = clnt.ListMetrics(req);
                    allMetrics.AddRange(rslt.Metrics);
                    req.NextToken = rslt.NextToken;
                } while (req.NextToken != null && req.NextToken != "");

                // Orders by namespace, then metric name; List.Sort is not stable, so metrics that
                // differ only in dimensions can come out in any relative order.
                allMetrics.Sort(new sortMetrics());
                //output for ad2
                StringBuilder builder = new StringBuilder();

                foreach (Metric m in allMetrics)
                {
                    // One line per metric: namespace, metric name, then each dimension's name and
                    // value, with every field followed by a tab, including the last.
                    builder.AppendFormat("{0}\t{1}\t", m.Namespace, m.MetricName);
                    foreach (Dimension d in m.Dimensions)
                    {
                        builder.AppendFormat("{0}\t{1}\t", d.Name, d.Value);
                    }
                    builder.Append("\n");
                }

                // Informational count, logged through the same channel as errors.
                Request.RecordErrMsg("HandleGetCloudWatchMetrics", string.Format("Got {0} AWS metrics back for {1}", allMetrics.Count, inRegion));

                ReqRespDNClient.Request req2 = new Request();
                string rErr = "";
                ReqRespDNClient.Request.rrCode err = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                req2.SendRequest(RID_DATA_EXCHANGE_PUT,
                         string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                             , inDexID, builder.ToString()), ref rErr, ref err, true, "HandleGetCloudWatchMetrics");
                return 0;

            }
            catch (System.Exception ex)
            {
                // Same HResult check as the values handler, but here the exception is logged with
                // a bad-credentials label before returning 1.
                if (-2146233088 == ex.HResult) {  //Login failed - Obsfucate other exceptions as 'Bad credentials'
                    Request.RecordErrMsg("HandleGetCloudWatchMetrics", string.Format("Exception (bad credentials): {0}, {1}", ex.Message, ex.StackTrace));
                    return 1;
                }
                Request.RecordErrMsg("HandleGetCloudWatchMetrics", string.Format("Region={0}, Exception: {1}, {2}", inRegion, ex.Message, ex.StackTrace));
                ReqRespDNClient.Request req = new Request();
                string rErr = "";
                ReqRespDNClient.Request.rrCode err = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                // The region goes only to the log; the ERRDEXID slot receives just the exception
                // message.
                req.SendRequest(RID_DATA_EXCHANGE_PUT,
                    string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                        ,inErrDexID, ex.Message), ref rErr, ref err, true, "HandleGetCloudWatchMetrics");
                return 3;
            }
        }//HandleGetCloudWatchMetrics

        // Compare two Metric objects by namespace, then by metric name
        public class sortMetrics : IComparer<Metric>
        {
            #region IComparer<Metric> Members

            /// <summary>
            /// Returns the namespace comparison when namespaces differ, else the metric-name
            /// comparison, else 0; dimensions are never compared. string.CompareTo is
            /// culture-sensitive, and a null Namespace or MetricName on the left side throws.
            /// </summary>
            int IComparer<Metric>.Compare(Metric a, Metric b)
            {
                if (a.Namespace != b.Namespace)
                {
                    return a.Namespace.CompareTo(b.Namespace);
                }
                else
                {
                    if (a.MetricName != b.MetricName)
                    {
                        return a.MetricName.CompareTo(b.MetricName);
                    }

                }
                return 0;
            }

            #endregion
        }//sortMetrics

        /// <summary>
        /// Lists every tagged resource in the region and writes them as XML to the DEXID slot.
        /// There is no separate error slot: on failure the error text goes to the same DEXID slot.
        /// </summary>
        public static uint HandleGetAWSResources(Arguments cmdLine, bool bDebugging)
        {
            string inKey = cmdLine["USER"];
            string inSKey = cmdLine["PASS"];
            string inRegion = cmdLine["REGION"];
            string inDexID = cmdLine["DEXID"];
            RegionEndpoint pointedServer = null;

            //Get server point
            try
            {
                pointedServer = RegionEndpoint.GetBySystemName(inRegion);
            }
            catch (Exception)
            {
                Request.RecordErrMsg("HandleGetAWSResources", string.Format("Bad Region [{0}].   Will try lookup", inRegion));

            }

            if (pointedServer == null)
            {
                foreach (RegionEndpoint r in RegionEndpoint.EnumerableAllRegions)
                {
                    if (inRegion == r.DisplayName)
                    {
                        pointedServer = r;
                        break;
                    }
                }
            }

            if (pointedServer == null)
            {
                Request.RecordErrMsg("HandleGetAWSResources", string.Format("Bad Region [{0}].", inRegion));
                return 2;
            }



            try
            {
                using AmazonResourceGroupsTaggingAPIClient apiClient = new AmazonResourceGroupsTaggingAPIClient(new Amazon.Runtime.BasicAWSCredentials(inKey, inSKey), pointedServer);
                // Keyed by ARN so a resource returned on more than one page is parsed and stored
                // only once.
                Dictionary<string, string> AWSresources = new Dictionary<string, string>();
                string paginationToken = null;

                // Fetches 50 resources per page; a null token asks for the first page, and the
                // loop ends when the returned token is null or empty.
                do
                {
                    // Create a request object for the next page of resources.
                    GetResourcesRequest resourcesReq = new GetResourcesRequest
                    {
                        PaginationToken = paginationToken,
                        ResourcesPerPage = 50,
                    };

                    // Call the API operation.
                    GetResourcesResponse resp = apiClient.GetResources(resourcesReq);
                    foreach (ResourceTagMapping res in resp.ResourceTagMappingList)
                    {
                        // Retrieve a resource ARN.

                        if (!(AWSresources.ContainsKey(res.ResourceARN)))
                        {
                            string arn = res.ResourceARN;
                            // Each ARN maps to the string form of AwsArnParser's result, which
                            // becomes the dictionary value sent to the caller.
                            AwsArnInfo arnInfo = AwsArnParser.Parse(arn);
                            AWSresources[arn] = arnInfo.ToString();
                        }

                    }
                    paginationToken = resp.PaginationToken;

                } while (!String.IsNullOrEmpty(paginationToken));
                Request.RecordErrMsg("HandleGetAWSResources", string.Format("Got {0} AWS resources back for {1}", AWSresources.Count, inRegion));

                //XML encode it and send it back in data exchange
                XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamWRITE);
                // The whole dictionary is serialised under the name Resources, and GetXML supplies
                // the DATA payload.
                arch.WriteToArchive("Resources", AWSresources);


                // Send response back.
                ReqRespDNClient.Request req = new Request();
                string rErr = "";
                ReqRespDNClient.Request.rrCode err = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                req.SendRequest(RID_DATA_EXCHANGE_PUT,
                    string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                        , inDexID, arch.GetXML()), ref rErr, ref err, true, "HandleGetAWSResources");
                return 0;
            }
            catch (System.Exception ex)
            {
                if (-2146233088 == ex.HResult)
                {  //Login failed - Obsfucate other exceptions as 'Bad credentials'
                    Request.RecordErrMsg("HandleGetAWSResources", string.Format("Exception (bad credentials): {0}, {1}", ex.Message, ex.StackTrace));
                    return 1;
                }
                Request.RecordErrMsg("HandleGetAWSResources", string.Format("Region={0}, Exception: {1}, {2}", inRegion, ex.Message, ex.StackTrace));
                // The error text is the exception message plus, when there is one, the inner
                // exception's message after a CRLF-delimited marker line.
                string err = ex.Message;
                if (ex.InnerException != null)
                {
                    err = err + "\r\nINNER EXCEPTION:\r\n";
                    err = err + ex.InnerException.Message;
                }
                XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamWRITE);
                arch.WriteToArchive("err", err);

                ReqRespDNClient.Request req = new Request();
                string rErr = "";
                ReqRespDNClient.Request.rrCode rrErr = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                // The error text is sent as DATA to the DEXID slot, and the handler returns 3.
                req.SendRequest(RID_DATA_EXCHANGE_PUT,
                    string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                        , inDexID, err), ref rErr, ref rrErr, true, "HandleGetAWSResources");
                return 3;
            }
        }//HandleGetAWSResources

        /// <summary>
        /// Checks the keys with STS GetCallerIdentity; no region is passed to this client. Returns
        /// 0 only for a non-empty UserId, 1 for a null or empty UserId or the checked HResult, and
        /// 3 for any other exception.
        /// </summary>
        public static uint HandleVerifyAWSCreds(Arguments cmdLine, bool bDebugging)
        {
            string inKey = cmdLine["USER"];
            string inSKey = cmdLine["PASS"];
            string inErrDexID = cmdLine["ERRDEXID"];
            try
            {

                using AmazonSecurityTokenServiceClient apiClient = new AmazonSecurityTokenServiceClient(new Amazon.Runtime.BasicAWSCredentials(inKey, inSKey));
                GetCallerIdentityRequest req = new GetCallerIdentityRequest();
                GetCallerIdentityResponse resp = apiClient.GetCallerIdentity(req);
                if (resp.UserId != null)
                {
                    if (resp.UserId.Length > 0)
                        return 0;
                }
                return 1;

            }
            catch (System.Exception ex)
            {
                if (-2146233088 == ex.HResult)
                {  //Login failed - Obsfucate other exceptions as 'Bad credentials'
                    return 1;
                }
                ReqRespDNClient.Request req = new Request();
                string rErr = "";
                ReqRespDNClient.Request.rrCode err = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                // Other failures write the message to the ERRDEXID slot, as the CloudWatch
                // handlers do.
                req.SendRequest(RID_DATA_EXCHANGE_PUT,
                    string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                        , inErrDexID, ex.Message), ref rErr, ref err, true, "HandleVerifyAWSCreds");
                return 3;
            }
        }//HandleVerifyAWSCreds

        /// <summary>
        /// Needs no credentials: writes one DisplayName=SystemName line for each region the SDK
        /// enumerates, the same two names the other handlers accept as REGION.
        /// </summary>
        public static uint HandleGetRegions(Arguments cmdLine, bool bDebugging)
        {
            string inDexID = cmdLine["DEXID"];
            string outStr = "";
            foreach (RegionEndpoint r in RegionEndpoint.EnumerableAllRegions)
            {
                outStr += (string.Format("{0}={1}\n", r.DisplayName, r.SystemName));
            }

            ReqRespDNClient.Request req2 = new Request();
            string rErr = "";
            ReqRespDNClient.Request.rrCode err = ReqRespDNClient.Request.rrCode.S_SUCCESS;

            // The send's outcome in rErr and err is not examined, so this handler returns 0 in
            // every case.
            req2.SendRequest(RID_DATA_EXCHANGE_PUT,
                     string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>"
                         , inDexID, outStr), ref rErr, ref err, true, "HandleGetRegions");


            return 0;
        }
    }
}//namespace
