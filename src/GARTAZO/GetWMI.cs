/*
 * Serves a data-exchange request by fetching a packed job (target computer, account, password and
 * an XML request list) and querying that computer over WMI through System.Management. If the WMI
 * connection fails, it queries over WS-Man through the CIM client instead. It then posts the text
 * result back under the same id with a "-RET" suffix. Both query methods read the same XML keys
 * (ObjCount, then OBJ, REQ, optional ROOT and PROP per index) and write one flat record format:
 * each instance is "name+index\x01", then "prop\x02value\x03" pairs, closed by "\x04". Errors go
 * into that same stream as ERRn records and are also logged, so callers get partial data rather
 * than exceptions.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using ReqRespDNClient;


namespace GARTAZO
{
    /// <summary>
    /// Holds no instance state besides constants; every call creates and discards its own request
    /// client, WMI scope or CIM session.
    /// </summary>
    public class GetWMI
    {
        /// <summary>
        /// Numeric request ids passed as the first argument of ReqRespDNClient.Request.SendRequest.
        /// </summary>
        private const int RID_PING_HOST = 6;
        private const int RID_CLIENT_LOGIN = 30;
        private const int RID_SECURE_PING_HOST = 32;
        /// <summary>
        /// Used to post the finished result text back under the "-RET" key.
        /// </summary>
        private const int RID_DATA_EXCHANGE_PUT = 34;
        /// <summary>
        /// Used to fetch the packed job text for a data exchange id.
        /// </summary>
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

        // Entry point for WMI low-priority requests
        public void HandleWMIRequest(string dataExchangeID)
        {
            // Everything is wrapped so no exception escapes to the caller; on a failure the only
            // trace is a log entry, and no result is posted back.
            try
            {
                // One request client serves both the initial get and the final put.
                ReqRespDNClient.Request request = new ReqRespDNClient.Request();
                string retVal = "";
                ReqRespDNClient.Request.rrCode retCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                // Fetches the stored job for this id into retVal, which is later reused as the
                // output buffer of the put call. If the get fails, the method logs and returns
                // without posting any reply.
                if (!request.SendRequest(RID_DATA_EXCHANGE_GET, string.Format("<DEXID>{0}</DEXID>", dataExchangeID), ref retVal, ref retCode, true, "GARTAZO-GetData"))
                {
                    ReqRespDNClient.Request.RecordErrMsg("GARTAZO", "Failed to retrieve original DEX");
                    return;
                }

                ReqRespDNClient.Request.RecordErrMsg("GARTAZO", "Got request via DEX");

                char[] delim = { '\x01' };
                string[] sa = retVal.Split(delim);
                string computerName = null;
                string domainAndUserName = null;
                string pw = null;
                string reqDef = null;

                if (sa.Length >= 1)
                {
                    computerName = sa[0];
                }
                if (sa.Length >= 2)
                {
                    domainAndUserName = sa[1];
                }
                if (sa.Length >= 3)
                {
                    pw = sa[2];
                }
                if (sa.Length >= 4)
                {
                    reqDef = sa[3];
                }

                // Try to get data via WMI - if we can't, then use WS-Man
                string s = "";

                // First, try WMI
                if (!GetInfoViaWMI(computerName, domainAndUserName, pw, reqDef, ref s))
                {
                    // If we can't, use WS-Man
                    string t = "";
                    // The WS-Man fallback runs only when GetInfoViaWMI returns false, which
                    // happens only when a scope connect fails. Its own return value is ignored: a
                    // non-empty result replaces the WMI text, while an empty one leaves the WMI
                    // error records in s to be posted.
                    GetInfoViaCIM(computerName, domainAndUserName, pw, reqDef, ref t);
                    if (0 < t.Length)
                    {
                        s = t;
                    }
                }

                // return the result
                request.SendRequest(RID_DATA_EXCHANGE_PUT, string.Format("<DEXID>{0}-RET</DEXID><DATA>{1}</DATA>", dataExchangeID, s), ref retVal, ref retCode, true, "GARTAZO-PutData");
            }
            catch (Exception e)
            {
                // Logging is itself guarded, so a failure while formatting or recording the
                // exception cannot propagate out of this handler.
                try
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}", e.Message, e.Source, e.StackTrace);
                    ReqRespDNClient.Request.RecordErrMsg("GARTAZO", s.ToString());
                }
                catch (Exception)
                {
                }
            }
        }

        public GetWMI()
        {
        }

        public void GarbageCollect()
        {
            // Forces an immediate full collection of all generations, blocking the calling thread
            // while it runs.
            GC.Collect();
        }

        /// <summary>
        /// Turns a WMI or CIM value into text for the result stream. Null becomes an empty string,
        /// and a ToString that throws also yields an empty string rather than an error record.
        /// </summary>
        private string GetStringFromObj(object obj)
        {
            string s = "";
            try
            {
                if (obj != null)
                {
                    s = obj.ToString();
                }
            }
            catch (Exception)
            {
            }
            return s;
        }

        /// <summary>
        /// Converts a value to ulong, returning 0 for null and for anything Convert.ToUInt64
        /// rejects. For example, -5 overflows and a non-numeric string fails to parse, so a 0
        /// result cannot be told apart from a real zero.
        /// </summary>
        private ulong GetI64FromObj(object pObj)
        {
            ulong result = 0;
            try
            {
                if (pObj != null)
                {
                    result = Convert.ToUInt64(pObj);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }


        /// <summary>
        /// Encodes an exception as a record in the same framing as data: name "ERR" plus a number,
        /// \x01, a single MSG field bounded by \x02 and \x03, then \x04. errNum is
        /// post-incremented, so successive calls within one query give ERR0, ERR1 and so on. The
        /// same text is also written to the log.
        /// </summary>
        private void AppendException(Exception ex, string location, ref int errNum, ref StringBuilder result)
        {
            string s = string.Format("ERR{0}\x01MSG\u0002Exception at {1}.  Msg={2}, HR={3:X}, Source={4}, Stack={5}\x03\x04",
                                     errNum++, location, ex.Message, ex.HResult, ex.Source, ex.StackTrace);
            result.Append(s);
            ReqRespDNClient.Request.RecordErrMsg("GARTAZO", s);
        }

        /// <summary>
        /// Runs every requested object over WMI and returns true unless connecting a scope throws.
        /// In that case it stops at once and returns false, with retVal holding the records already
        /// built plus the connection error. Per-object and per-property failures become ERR
        /// records, and the loop goes on.
        /// </summary>
        public bool GetInfoViaWMI(string computer, string domainAndUser, string password, string request, ref string retVal)
        {
            StringBuilder result = new StringBuilder();
            int errNum = 0;
            string thisStatement = "";

            int objCount = 0;
            string requestType = "";
            int collectedCount = 0;
            // Included in every error text so failures show which Windows account made the call.
            // It is rebuilt each time a new scope is created.
            string processUserSpecifiedUser = string.Format("Process User: {0}   Specified User: not yet determined", Environment.UserName);

            try
            {
                // Parse request
                ReqRespDNClient.XMLArchive ar = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamREAD);
                // The request is XML read through XMLArchive. ObjCount defaults to 0 when absent,
                // in which case the loop does nothing and the method returns true with an empty
                // string.
                ar.SetXML(request);

                ar.ReadFromArchive("ObjCount", ref objCount, 0);

                // scope and previousScopePath persist across iterations, so consecutive objects in
                // one namespace share a connection. Because the computer is fixed, only a change
                // of namespace causes a reconnect: namespaces A, A, B, A connect three times.
                ManagementScope scope = null;
                string previousScopePath = "";
                for (int objNum = 0; objNum < objCount; objNum++)
                {
                    string objPath = "";
                    ar.ReadFromArchive(string.Format("OBJ{0}", objNum), ref objPath, "");

                    ar.ReadFromArchive(string.Format("REQ{0}", objNum), ref requestType, "");
                    string ns = "";
                    // ROOT keys are read only when the raw XML text contains "ROOT" anywhere.
                    // Otherwise, or when the key is empty, the namespace falls back to root\cimv2.
                    if (request.Contains("ROOT"))
                    {
                        ar.ReadFromArchive(string.Format("ROOT{0}", objNum), ref ns, "");
                    }

                    if (ns == "")
                    {
                        // Default
                        ns = "root\\cimv2";
                    }

                    // Builds a UNC-style WMI path; computer srv1 with ns root\cimv2 gives
                    // \\srv1\root\cimv2.
                    string path = string.Format("\\\\{0}\\{1}", computer, ns);

                    // Reuse the scope if it's the same path
                    if (path != previousScopePath)
                    {
                        // Try to connect to the computer with the appropriate credentials

                        ManagementPath managementPath = new ManagementPath(path);
                        ConnectionOptions opts = new ConnectionOptions();
                        // PacketPrivacy makes WMI authenticate and encrypt each packet on this
                        // connection, which also carries the password when one is given.
                        opts.Authentication = AuthenticationLevel.PacketPrivacy;

                        bool useRemoteUserName = false;
                        // Explicit credentials are set only for a non-empty user; otherwise the
                        // connection runs as the identity of the current process.
                        if (domainAndUser != null && domainAndUser.Length != 0)
                        {
                            useRemoteUserName = true;
                            opts.Username = domainAndUser; // will be domain\user
                            opts.Password = password;
                        }

                        processUserSpecifiedUser = string.Format("Process User: {0}   Specified User: {1}", Environment.UserName,
                            useRemoteUserName ? domainAndUser : "(no username/password used)");

                        scope = new ManagementScope(managementPath, opts);
                        try
                        {
                            // Connecting eagerly surfaces a bad host or bad credentials here,
                            // before any query, which is what lets the caller fall back to WS-Man.
                            scope.Connect();
                        }
                        catch (Exception eScopeConnect)
                        {
                            string excMsg = string.Format("Failed to connect to {0} via WMI.  Reason: {1}.  {2}", 
                                computer, eScopeConnect.Message.ToString(), processUserSpecifiedUser);
                            // When the message contains the error code 0x80070721, troubleshooting
                            // hints are appended to it.
                            if (-1 != excMsg.IndexOf("0x80070721"))
                            {
                                excMsg += string.Format("\r\n\r\nPotential Fixes: * Make sure server times are synchronized, * Set the username ({0}), password and domain again in Settings > System Settings for the service and try again.\r\n\r\n", Environment.UserName);
                                excMsg += string.Format("\r\n\r\nSee https://www.vendor-help.example/help/faqs/common-errors/#0x80070721 for more information.");
                            }

                            AppendException(eScopeConnect, excMsg, ref errNum, ref result);
                            // retVal is set before returning false, so the caller still receives
                            // any earlier records plus this error if the fallback yields nothing.
                            retVal = result.ToString();
                            return false;
                        }

                        string connectedMsg = string.Format("Connected to {0} at {1} via WMI. {2}", computer, path, processUserSpecifiedUser);
                        ReqRespDNClient.Request.RecordErrMsg("GARTAZO", connectedMsg);
                        // Updated only after a successful connect, so a path is never treated as
                        // reusable unless its scope actually connected.
                        previousScopePath = path;
                    }

                    List<string> props = new List<string>();
                    // The PROP list names what to read from each instance; entries may be plain
                    // property names or encoded method calls.
                    ar.ReadFromArchive(string.Format("PROP{0}", objNum), ref props);

                    // Perform the query
                    ManagementObjectCollection queryResponse = null;
                    // REQ "P" treats OBJ as a class path and enumerates all of its instances,
                    // while "S" treats OBJ as WQL SELECT text. Any other REQ value leaves
                    // queryResponse null.
                    if (requestType == "P")
                    {
                        try
                        {
                            // thisStatement tracks the current path or query so the outer catch
                            // can report where processing stopped.
                            thisStatement = objPath;
                            ManagementClass mgmtClass = new ManagementClass(scope, new ManagementPath(objPath), null);
                            // Binding the class first makes a bad class name fail inside this try,
                            // so it is reported as an ERR record for this object only.
                            mgmtClass.Get();
                            queryResponse = mgmtClass.GetInstances();
                            ReqRespDNClient.Request.RecordErrMsg("GARTAZO", string.Format("Got {0} prop instances for obj {1}", queryResponse.Count, objPath));
                        }
                        catch (Exception eInit)
                        {
                            AppendException(eInit, string.Format("Getting class {0} from path {1}.  {2}", objPath, path, processUserSpecifiedUser), ref errNum, ref result);
                        }
                    }
                    else if (requestType == "S")
                    {
                        try
                        {
                            thisStatement = objPath;
                            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new SelectQuery(objPath));
                            queryResponse = searcher.Get();
                            ReqRespDNClient.Request.RecordErrMsg("GARTAZO", string.Format("Got {0} search instances from {1}", queryResponse.Count, objPath));
                        }
                        catch (Exception eInit)
                        {
                            AppendException(eInit, string.Format("Doing search [{0}] from path {1}.  {2}", objPath, path, processUserSpecifiedUser), ref errNum, ref result);
                        }
                    }

                    // An empty or failed query adds a NOOBJS record in the usual framing, giving
                    // the consumer an explicit marker for that object.
                    if (queryResponse == null || queryResponse.Count == 0)
                    {
                        string s = "NOOBJS\x01MSG\x02No objects returned from request\x03\x04";
                        result.Append(s);
                        ReqRespDNClient.Request.RecordErrMsg("GARTAZO", s);
                    }

                    // Iterate over the results and fill
                    if (queryResponse != null)
                    {
                        // Instance numbering restarts at 0 for every requested object, so record
                        // names are the OBJ text plus an index (Cls0, Cls1). For S requests, the
                        // whole query text is the prefix.
                        int objNumber = 0;
                        foreach (ManagementObject obj in queryResponse)
                        {
                            result.Append(string.Format("{0}{1}\x01", objPath, objNumber++));

                            // Counts instances across all objects; it is used only in the final
                            // log line.
                            ++collectedCount;

                            foreach (string prop in props)
                            {
                                try
                                {
                                    // Blank names are skipped and add nothing to the record.
                                    if (prop.Length == 0)
                                    {
                                        continue;
                                    }

                                    // A colon marks a method call, encoded as
                                    // name:inputCount:inputs then output names.
                                    if (-1 != prop.IndexOf(':'))
                                    {
                                        // Prop is actually method name, followed by count of params, then potential method params
                                        string returnValues = "";
                                        string[] methodParams = prop.Split(':');
                                        if (methodParams.Length > 1)
                                        {
                                            string methodName = methodParams[0];
                                            // For "M:1:a:Out", methodParams is [M,1,a,Out], pCount
                                            // is 1 and indexedParams gets 2 slots. If the count
                                            // does not parse, the property catch below records an
                                            // ERR and no pair is written.
                                            int pCount = int.Parse(methodParams[1]);
                                            // indexedParams holds the inputs, then a slot for each output name after them
                                            object[] indexedParams = new object[methodParams.Length - 2];

                                            // Slot 0 receives "a" and slot 1 is left empty for the
                                            // output. A pCount larger than the supplied inputs
                                            // throws an index error, which also becomes an ERR
                                            // record.
                                            int offset = 2;
                                            // Get input params
                                            for (int i = offset; i < offset + pCount; ++i)
                                            {
                                                indexedParams[i - offset] = methodParams[i];
                                            }

                                            offset += pCount;

                                            // Retrieve prop
                                            try
                                            {
                                                ReqRespDNClient.Request.RecordErrMsg("GARTAZO", string.Format("Calling method {0}", methodName));

                                                // InvokeMethod with an argument array writes the
                                                // method's output parameters back into that array,
                                                // which is why outputs are read from indexedParams
                                                // afterwards. The method's own return value is not
                                                // captured.
                                                obj.InvokeMethod(methodName, indexedParams);

                                                // Outputs are numbered from 0 in the order given. In
                                                // the example offset is 3, so i=3 reads
                                                // indexedParams[1] and emits <v0>value</v0>.
                                                for (int i = offset; i < methodParams.Length; ++i)
                                                {
                                                    string value = GetStringFromObj(indexedParams[i - 2]);
                                                    returnValues += string.Format("<v{0}>{1}</v{0}>", i - offset, value);
                                                }
                                            }
                                            catch (Exception eMethod)
                                            {
                                                // A failing call is reported, but the pair below is
                                                // still appended with whatever outputs were
                                                // gathered, which is empty when InvokeMethod itself
                                                // threw.
                                                AppendException(eMethod, string.Format("Calling method {0}:{1}.  {2}", objPath, methodName, processUserSpecifiedUser), ref errNum, ref result);
                                            }
                                        }
                                        // The pair key is the full encoded text, for example
                                        // M:1:a:Out, so the consumer can match it against what it
                                        // sent.
                                        result.Append(string.Format("{0}\x02{1}\x03", prop, returnValues));
                                    }
                                    else
                                    {
                                        // WMI does string conversion for us
                                        string value = GetStringFromObj(obj.GetPropertyValue(prop));
                                        // A property that does not exist makes GetPropertyValue
                                        // throw, which produces an ERR record instead of a pair.
                                        result.Append(string.Format("{0}\x02{1}\x03", prop, value));
                                    }
                                }
                                catch (Exception eVal)
                                {
                                    AppendException(eVal, string.Format("Getting property value {0}:{1}.  {2}", objPath, prop, processUserSpecifiedUser), ref errNum, ref result);
                                }
                            }

                            // Closes the instance record after its pairs and any interleaved ERR
                            // records.
                            result.Append("\x04");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-item handlers, such as XML reading. The method
                // still returns true with the records built so far plus this error, so the WS-Man
                // path is not tried.
                AppendException(e, string.Format("Outer catch, Computer={0}, User={1}, CurrentStatement=[{2}].  {3}", computer, domainAndUser, thisStatement, processUserSpecifiedUser), ref errNum, ref result);
            }

            retVal = result.ToString();
            // requestType holds only the last object's REQ value by this point.
            ReqRespDNClient.Request.RecordErrMsg("GARTAZO", string.Format("Collected {0} objects via request type '{1}'", collectedCount, requestType));
            return true;
        }


        /// <summary>
        /// Mirrors GetInfoViaWMI over WS-Man, using one CimSession for all objects and passing the
        /// namespace with each query instead of per connection. It returns false only when no
        /// authentication attempt connects; otherwise it returns true, with any failures embedded
        /// as ERR records.
        /// </summary>
        public bool GetInfoViaCIM(string computer, string domainAndUser, string password, string request, ref string retVal)
        {
            StringBuilder result = new StringBuilder();
            int errNum = 0;
            string thisStatement = "";

            int objCount = 0;
            string requestType = "";

            try
            {
                // Parse request
                ReqRespDNClient.XMLArchive ar = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamREAD);
                ar.SetXML(request);

                ar.ReadFromArchive("ObjCount", ref objCount, 0);

                // session carries over between attempts so each failed session can be disposed
                // before the next one is created.
                CimSession session = null;
                bool usingUserAccount = false;
                bool sessionConnected = false;

                // Try several password authentication mechanisms with the WS-Man service
                PasswordAuthenticationMechanism[] authentications = {
                    PasswordAuthenticationMechanism.Kerberos,
                    PasswordAuthenticationMechanism.Negotiate,
                    PasswordAuthenticationMechanism.NtlmDomain,
                    PasswordAuthenticationMechanism.Digest,
                    PasswordAuthenticationMechanism.Default,
                    PasswordAuthenticationMechanism.Default
                };

                Exception connException = null;
                // Mechanisms are tried in array order, stopping at the first session whose
                // TestConnection succeeds.
                foreach (PasswordAuthenticationMechanism auth in authentications)
                {
                    // Kerberos does not work with an IP address, so skip it when one is passed in.
                    // Default covers the case where Kerberos is attempted by default.
                    if (auth == PasswordAuthenticationMechanism.Kerberos && ReqRespDNClient.Request.IsIPv4Orv6Address(computer))
                    {
                        continue;
                    }

                    WSManSessionOptions options = new WSManSessionOptions();
                    // Sets a fixed en-US culture on the session options instead of inheriting the
                    // host's culture.
                    options.Culture = new System.Globalization.CultureInfo("en-US");
                    // Reset on each attempt so the final log and error text reflect whether the
                    // last attempt carried credentials.
                    usingUserAccount = false;
                    // Credentials are attached only for a non-Default mechanism and a non-empty
                    // user, so Default attempts connect as the process identity.
                    if (domainAndUser != null && auth != PasswordAuthenticationMechanism.Default && domainAndUser.Length != 0)
                    {
                        // Parse domainAndUser into {domain} and {user} components
                        string[] scopeAndUserNames = domainAndUser.Split(new char[] { '\\' });
                        string parsedUserName = "";
                        string parsedDomainName = "";
                        // "CORP\bob" gives domain CORP and user bob, "bob" gives an empty domain,
                        // and "a\b\c" keeps only a and b.
                        if (scopeAndUserNames.Length > 1)
                        {
                            parsedDomainName = scopeAndUserNames[0];
                            parsedUserName = scopeAndUserNames[1];
                        }

                        if (scopeAndUserNames.Length == 1)
                        {
                            parsedUserName = scopeAndUserNames[0];
                        }

                        // The password is copied character by character into a SecureString, the
                        // form CimCredential takes.
                        System.Security.SecureString s = new System.Security.SecureString();
                        foreach (char ch in password)
                        {
                            s.AppendChar(ch);
                        }

                        CimCredential credentialUsingUsernameAuthMechanism = new CimCredential(auth, parsedDomainName, parsedUserName, s);
                        options.AddDestinationCredentials(credentialUsingUsernameAuthMechanism);
                        usingUserAccount = true;
                    }

                    // Make sure we connect to WS-Man correctly - retry with another password authentication
                    // method if TestConnection returns false or throws an exception
                    try
                    {
                        // Connect to WS-Man with the session options; the session of a failed attempt is let go
                        session?.Dispose();
                        // Each attempt needs a new session because the credentials are part of the
                        // options it is created with.
                        session = CimSession.Create(computer, options);

                        // Validate session
                        CimInstance outResult = null;
                        CimException outException = null;
                        // TestConnection reports failure either with a CimException, which is
                        // rethrown so the catch below records it, or with none, in which case the
                        // next mechanism is tried with nothing recorded.
                        sessionConnected = session.TestConnection(out outResult, out outException);
                        if (!sessionConnected)
                        {
                            if (outException != null)
                            {
                                throw outException; // retry with another auth method
                            }
                            continue;
                        }

                        // Successfully connected
                        break;
                    }
                    catch (Exception eSession)
                    {
                        ReqRespDNClient.Request.RecordErrMsg("ALVONIX", string.Format("WS-Man auth via {0} to {1} failed - trying next", auth.ToString(), computer));
                        if (connException == null)
                        {
                            // Only the first exception is kept; it is the one reported if every
                            // mechanism fails.
                            connException = eSession; // Save it to report after all authn mechanisms fail
                        }

                        continue;
                    }
                }

                // If all authentications failed, report it
                if (!sessionConnected)
                {
                    // When every attempt failed without an exception, a new CimException supplies
                    // the message.
                    if (connException == null)
                    {
                        connException = new CimException(string.Format("Failed to connect to {0} via WS-MAN - TestConnection failed", computer));
                    }

                    string excMsg = string.Format("Failed to connect to {0} via WS-Man.  Reason: {1}.  Process User: {2}   Specified User: {3}", 
                        computer, connException.Message.ToString(), Environment.UserName, usingUserAccount ? domainAndUser : "(no username/password used)");
                    if (-1 != excMsg.IndexOf("0x80070721"))
                    {
                        excMsg += string.Format("\r\n\r\nPotential Fixes: * Ensure the Windows Remote Management service is running on {0}, * Make sure server times are synchronized, * Set the username ({1}), password and domain again in Settings > System Settings for the service and try again.\r\n\r\n", computer, Environment.UserName);
                        excMsg += string.Format("\r\n\r\nSee https://www.vendor-help.example/help/faqs/common-errors/#0x80070721 for more information.");
                    }

                    AppendException(connException, excMsg, ref errNum, ref result);
                    // The last failed session is disposed here because this path returns before
                    // the normal dispose.
                    session?.Dispose();
                    retVal = result.ToString();
                    return false;
                }

                string connectedMsg = string.Format("Connected to {0} via WS-Man.  Process User: {1}  Specified User: {2}", 
                    computer, Environment.UserName, usingUserAccount ? domainAndUser : "(no username/password used)");
                ReqRespDNClient.Request.RecordErrMsg("ALVONIX", connectedMsg);

                // The namespace goes into each query, so unlike the WMI path no reconnection
                // happens when ROOT changes; path is built only for error messages.
                for (int objNum = 0; objNum < objCount; objNum++)
                {
                    string objPath = "";
                    ar.ReadFromArchive(string.Format("OBJ{0}", objNum), ref objPath, "");

                    ar.ReadFromArchive(string.Format("REQ{0}", objNum), ref requestType, "");
                    string ns = "";
                    if (request.Contains("ROOT"))
                    {
                        ar.ReadFromArchive(string.Format("ROOT{0}", objNum), ref ns, "");
                    }

                    if (ns == "")
                    {
                        // Default
                        ns = "root\\cimv2";
                    }

                    string path = string.Format("\\\\{0}\\{1}", computer, ns);

                    List<string> props = new List<string>();
                    ar.ReadFromArchive(string.Format("PROP{0}", objNum), ref props);

                    // Perform the query
                    List<CimInstance> queryResponse = new List<CimInstance>();
                    // A class name "Cls" becomes the query "SELECT * FROM Cls" in the chosen
                    // namespace.
                    if (requestType == "P")  // Class name requests are sent as 'SELECT *' queries
                    {
                        try
                        {
                            thisStatement = objPath;
                            // ToList forces the whole result to be fetched inside this try, so
                            // errors raised while streaming instances are caught here.
                            queryResponse = session.QueryInstances(ns, "WQL", string.Format("SELECT * FROM {0}", objPath)).ToList();
                            ReqRespDNClient.Request.RecordErrMsg("ALVONIX", string.Format("Got {0} prop instances from {1} SELECT", queryResponse.Count, objPath));
                        }
                        catch (Exception eInit)
                        {
                            AppendException(eInit, string.Format("Getting class {0} from path {1} via WS-Man", objPath, path), ref errNum, ref result);
                        }

                    }
                    else if (requestType == "S") // Send these unmodified
                    {
                        try
                        {
                            thisStatement = objPath;
                            queryResponse = session.QueryInstances(ns, "WQL", objPath).ToList();
                            ReqRespDNClient.Request.RecordErrMsg("ALVONIX", string.Format("Got {0} search instances from {1}", queryResponse.Count, objPath));
                        }
                        catch (Exception eInit)
                        {
                            AppendException(eInit, string.Format("Doing search [{0}] from path {1}", objPath, path), ref errNum, ref result);
                        }
                    }

                    // Iterate over the results and fill
                    if (queryResponse != null)
                    {
                        // Unlike the WMI path, an empty result adds no NOOBJS marker. Null
                        // instances are skipped without using up an index.
                        int objNumber = 0;
                        foreach (CimInstance obj in queryResponse)
                        {
                            if (obj == null)
                            {
                                ReqRespDNClient.Request.RecordErrMsg("ALVONIX", "Got null in CimInstances");
                                continue;
                            }

                            if (requestType == "P")
                            {
                                // All properties of a specific instance
                                result.Append(string.Format("{0}{1}\x01", objPath, objNumber++));

                                foreach (string prop in props)
                                {
                                    try
                                    {
                                        if (prop.Length == 0)
                                        {
                                            continue;
                                        }

                                        // Values are trimmed, unlike the WMI path. A property the
                                        // instance lacks fails here and becomes an ERR record
                                        // instead of a pair.
                                        string s = GetStringFromObj(obj.CimInstanceProperties[prop].Value);
                                        s = s.Trim();
                                        result.Append(string.Format("{0}\x02{1}\x03", prop, s));
                                    }
                                    catch (Exception eVal)
                                    {
                                        AppendException(eVal, string.Format("Getting property value {0}:{1} via WS-MAN", objPath, prop), ref errNum, ref result);
                                    }
                                }

                                result.Append("\x04");
                            }
                            else if (requestType == "S")
                            {
                                // Specific properties of all returned instances
                                string className = "not set yet";

                                try
                                {
                                    // Prefix the prop names with the instance "name" for correct mapping with multiple results in same S query
                                    CimProperty classNameProp = obj.CimInstanceProperties["CreationClassName"];
                                    if (classNameProp != null && classNameProp.Value != null)
                                    {
                                        className = GetStringFromObj(classNameProp.Value);
                                    }
                                    else
                                    {
                                        // Falls back to the system class name, and to the query
                                        // text itself when that is null.
                                        className = obj.CimSystemProperties.ClassName == null ? objPath : obj.CimSystemProperties.ClassName;
                                    }

                                    className = className.Trim();
                                    // The index keeps counting across all instances of one query,
                                    // even when class names differ, giving names such as A0, B1,
                                    // A2.
                                    result.Append(string.Format("{0}{1}\x01", className, objNumber++));
                                    foreach (string prop in props)
                                    {
                                        try
                                        {
                                            if (prop.Length == 0)
                                            {
                                                continue;
                                            }

                                            string s = GetStringFromObj(obj.CimInstanceProperties[prop].Value);
                                            s = s.Trim();
                                            result.Append(string.Format("{0}\x02{1}\x03", prop, s));
                                        }
                                        catch (Exception eVal)
                                        {
                                            AppendException(eVal, string.Format("Getting property value {0}:{1} via WS-MAN", objPath, prop), ref errNum, ref result);
                                        }
                                    }

                                    result.Append("\x04");
                                }
                                catch (Exception eVal)
                                {
                                    AppendException(eVal, string.Format("Getting property value via WS-MAN for obj:{0}, prefix:{1}", objPath, className), ref errNum, ref result);
                                }
                            }
                        }
                    }
                }
                // Disposed only on this normal path, after all objects have been queried.
                session.Dispose();
            }
            catch (Exception e)
            {
                // Catches failures outside the per-item handlers, such as XML reading; the method
                // still returns true with the records built so far.
                AppendException(e, string.Format("Outer catch, Computer={0}, User={1}, CurrentStatement=[{2}] for WS-MAN", computer, domainAndUser, thisStatement), ref errNum, ref result);
            }

            retVal = result.ToString();
            // Logs objCount, the number of requested objects, together with the last REQ value
            // read.
            ReqRespDNClient.Request.RecordErrMsg("ALVONIX", string.Format("Collected {0} objects via request type '{1}'", objCount, requestType));
            // Returns true whenever a session connected, even if every query failed.
            return true;
        }
    }
}
