/*
 * Keeps one client session with a VMware host's web service and caches what it learns about that
 * host. Connect builds the SOAP client and reads the service content, and Login opens a session.
 * The Query methods then run property-collector filters that fill private fields with host
 * hardware, changing host statistics, datastores and virtual machine states, and read-only
 * properties expose those fields. Every query first goes through QueryCheck, which works out the
 * connection state from the client, the session and the time of the last round trip, and can log
 * in again with stored credentials when the session counts as stale. Performance counter
 * definitions load into two maps, extended with synthetic "pavm." counters computed from the
 * cached VM list, and GetVMCounterValues serves both kinds while diagnostics accumulate in
 * caller-supplied strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Services.Protocols;
using Vim25Api;


namespace VMWareClient
{
    /// <summary>
    /// Each instance talks to one server and keeps the last populated values, so properties keep
    /// returning them until a later query overwrites them.
    /// </summary>
    public class VMWareHost
    {
        /// <summary>
        /// Both query timestamps start 30 days back, so SecondsSinceLastStaticHostQuery and
        /// SecondsSinceLastVariableHostQuery report roughly 2,592,000 seconds before the first
        /// query has run.
        /// </summary>
        DateTime lastStaticHostQueryTime = DateTime.Now - new TimeSpan(30, 0, 0, 0);
        DateTime lastVariableHostQueryTime = DateTime.Now - new TimeSpan(30, 0, 0, 0);
        /// <summary>
        /// Set once at construction and returned by CreatedTime.
        /// </summary>
        DateTime createTime = DateTime.Now;
        /// <summary>
        /// Paths read by QueryVariableHostInformation. PopulateVariableHostInformation handles the
        /// quickStats and runtime paths, and "datastore" is passed on to the datastore lookup.
        /// "summary" has no case of its own and falls to the default branch.
        /// </summary>
        static readonly string[] VariableHostProperties = new string[] {
            "summary", 
            "summary.quickStats.overallCpuUsage",
            "summary.quickStats.overallMemoryUsage",
            "summary.quickStats.uptime",
            "summary.runtime.bootTime",
            "summary.runtime.powerState",
            "summary.runtime.healthSystemRuntime",
            "datastore"
        };
        /// <summary>
        /// Paths read by QueryStaticHostInformation. "summary.runtime.bootTime" is also in the
        /// variable list, so either query updates _bootTimeUTC, and "vm" has no case in
        /// PopulateStaticHostInformation.
        /// </summary>
        static readonly string[] StaticHostProperties = new string[] {
            "hardware.biosInfo.biosVersion",
            "hardware.biosInfo.releaseDate",
            "hardware.systemInfo",
            "name",
            "summary.hardware.cpuMhz", 
            "summary.hardware.cpuModel",
            "summary.hardware.memorySize",
            "summary.hardware.numCpuCores",
            "summary.hardware.numCpuPkgs",
            "summary.hardware.numCpuThreads",
            "summary.hardware.numNics",
            "summary.runtime.bootTime",
            "vm"
        };
        /// <summary>
        /// Starts empty rather than "Unknown". It becomes _powerUnknown only when a variable query
        /// returns a null or empty power state.
        /// </summary>
        string _powerState = "";
        /// <summary>
        /// These nullable hardware fields stay null until a static query sets them. The percentage
        /// calculations check them for null before dividing.
        /// </summary>
        int? _cpuMhz;
        string _cpuModel;
        int? _memoryInstalledMB;
        short? _cpuCoreCount;
        short? _cpuPackageCount;
        short? _cpuThreadCount;
        int? _nicCount;
        string _biosVersion;
        DateTime? _biosReleaseDate;
        DateTime? _bootTimeUTC;
        private const string _powerUnknown = "Unknown";
        /// <summary>
        /// Cleared and refilled by each variable query with the datastores of the host just read.
        /// </summary>
        public List<VMwareDatastore> _listDatastores = new List<VMwareDatastore>();
        /// <summary>
        /// Replaced with a new list on every VM population. GetVMCounterValues treats an empty list
        /// as a sign that the VMs must be fetched first.
        /// </summary>
        public List<VMWareVMStatus> _listVMs = new List<VMWareVMStatus>();
        /// <summary>
        /// Each health list is created anew only when the matching health array is present in the
        /// host data. Otherwise it keeps its earlier contents, or stays null if never filled.
        /// </summary>
        public List<object> _listCPUStatusInfo;
        public List<object> _listMemoryStatusInfo;
        public List<object> _listStorageStatusInfo;
        public List<object> _listNumericSensorStatus;
        /// <summary>
        /// Null until the first VM population. While it is null, SecondsSinceLastVMListRetrieval
        /// returns 9999.
        /// </summary>
        DateTime? _listVMsTime;

        /// <summary>
        /// Only records the server name. No network call happens until Connect.
        /// </summary>
        public VMWareHost(string server)
        {
            Server = server;
        }

        /// <summary>
        /// Derived on every read. There is no _svcRef before Connect or after Disconnect, which
        /// gives Disconnected. A reference but no session gives Connected. With a session, a last
        /// operation more than 30 minutes ago gives Stale, for example one 31 minutes back;
        /// otherwise the state is Authenticated.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get
            {
                if (_svcRef != null)
                    if (_session != null)
                    {
                        //this._session.idle_TimeoutSpecified will be on the Basic and Standard Edition.
                        //Experience confirms this, also.
                        //VMWare's idle timeout is 30 minutes (stock configuration).  To be safe, we'll make sure we've had communication
                        //with the server within the last 30 minutes.  If we haven't, we'll assume our credentials have expired
                        //even though we don't really know that yet.
                        if (_lastOperationTimeStamp.AddMinutes(30) < DateTime.Now)
                            return ConnectionState.Stale;

                        return ConnectionState.Authenticated;
                    }
                    else
                        return ConnectionState.Connected;
                else
                    return ConnectionState.Disconnected;
            }
        }
        /// <summary>
        /// Host name or address that Connect puts into the https URL of the SDK endpoint.
        /// </summary>
        public string Server { get; private set; }
        /// <summary>
        /// Read by CertificateValidation on each TLS handshake, so changing it affects later
        /// requests without reconnecting.
        /// </summary>
        public bool IgnoreCertificateErrors { get; set; }
        /// <summary>
        /// When true, QueryCheck tries to log in again with the stored credentials instead of
        /// failing straight away on a stale session.
        /// </summary>
        public bool AutomaticallyRefreshStaleConnection { get; set; }

        #region Host RetrieveProperties/Populate

        /// <summary>
        /// Builds a filter that asks for only the "summary" property (all = false) of the single
        /// Datastore referenced by dsMor.
        /// </summary>
        private PropertyFilterSpec GetDatastoreQuery(ManagedObjectReference dsMor)
        {
            var pSpec = new PropertySpec { all = false, pathSet = new[] { "summary" }, type = "Datastore" };
            var propertySpecs = new[] { pSpec };
            var objectSpec = new ObjectSpec { obj = dsMor, skip = true };
            var objSpec = new[] { objectSpec };
            var pfSpec = new PropertyFilterSpec { propSet = propertySpecs, objectSet = objSpec };
            return pfSpec;
        }

        /// <summary>
        /// Reads the host's "datastore" property as an array of references. For each datastore it
        /// asks the server to refresh it, queries its summary, and turns every result into a
        /// VMwareDatastore tagged with hostName, writing progress and free/capacity figures to log.
        /// </summary>
        private List<VMwareDatastore> GetDatastoreInformation(DynamicProperty dynamicProperty, String hostName, ref string log)
        {
            var dsMors = dynamicProperty.val as ManagedObjectReference[];
            var retsList = new List<VMwareDatastore>();
            foreach (var mRef in dsMors)
            {
                // Builds a new reference from the type and Value of the returned one, and uses it
                // for both the refresh and the query.
                var dsMor = new ManagedObjectReference() { type = mRef.type, Value = mRef.Value };
                // Any failure of the refresh is discarded, and the summary query below still runs
                // for this datastore.
                try
                {
                    _service.RefreshDatastore(dsMor);
                }
                catch (Exception)
                {
                }
                var pfSpec = GetDatastoreQuery(dsMor);
                ObjectContent[] objContentArray = null;
                try
                {
                    // Goes through the RetrieveProperties wrapper, so a successful call also
                    // counts as activity for the 30-minute staleness check.
                    objContentArray = RetrieveProperties(new[] { pfSpec });
                    if (objContentArray == null)
                        log += string.Format("\r\nGetDatastoreInformation got null properties for {0}", hostName);
                    else
                    {
                        log += string.Format("\r\nGetDatastoreInformation got {0} stores for {1}.  ", objContentArray.Length, hostName);
                        for (var i = 0; i < objContentArray.Length; i++)
                        {
                            // Only the first property of each result is read, because the filter
                            // requests just "summary".
                            var ds = objContentArray[i].propSet[0].val as DatastoreSummary;
                            retsList.Add(new VMwareDatastore() { m_capacity = ds.capacity, m_name = ds.name, m_freeSpace = ds.freeSpace, m_host =hostName });
                            log += ds.name;
                            // Appends entries such as "store1 400/1000, " (free space, then
                            // capacity) after the name written just above.
                            log += string.Format(" {0}/{1}, ", ds.freeSpace, ds.capacity);
                        }
                    }
                }
                catch (Exception e)
                {
                    ReqRespDNClient.Request.RecordException(string.Format("nGetDatastoreInformation"), e, null);
                    log += string.Format("\r\nGetDatastoreInformation exception on {2}: {0} {1}", e.Message, e.StackTrace, hostName);
                    // Timeouts are recognised by exact message text and rethrown as
                    // TimeoutException, which ends the loop. Any other exception is only logged,
                    // and the remaining datastores are still processed.
                    if (e.Message == "The operation has timed out")
                        throw new TimeoutException();
                }
            }
            return retsList;
        }

        /// <summary>
        /// Builds a filter that starts at the service root folder and follows
        /// GetHostSystemTraversalSpec to every HostSystem, requesting only the given paths. It
        /// needs _sic, so Connect must have run. Any exception while building it makes the method
        /// return null.
        /// </summary>
        private PropertyFilterSpec GetHostQuery(string[] propertyArray)
        {
            try
            {
                var traversalSpec = GetHostSystemTraversalSpec();
                var pSpec = new PropertySpec { all = false, pathSet = propertyArray, type = "HostSystem" };
                var propertySpecs = new[] { pSpec };
                // skip = true leaves the root folder itself out of the results, so only objects
                // reached by traversal that match the HostSystem type are returned.
                var objectSpec = new ObjectSpec { obj = _sic.rootFolder, skip = true, selectSet = new SelectionSpec[] { traversalSpec } };
                var objSpec = new[] { objectSpec };
                var pfSpec = new PropertyFilterSpec { propSet = propertySpecs, objectSet = objSpec };
                return pfSpec;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The traversal specs form a cycle: a Folder descends through childEntity, a Datacenter
        /// moves to its hostFolder, and a ComputeResource moves to its hosts, each returning to
        /// "VisitFolders" so nested folders are walked too.
        /// </summary>
        private static TraversalSpec GetHostSystemTraversalSpec()
        {
            // Create a traversal spec that starts from the 'root' objects
            // and traverses the inventory tree by:
            //  ComputeResource to host to DataCenter to HostFolder

            // Move down the tree from a ComputeResource to its hosts
            var computeResourceToHostSystem = new TraversalSpec
            {
                name = "computeResourceToHostSystem",
                type = "ComputeResource",
                path = "host",
                skip = false
            };
            // A bare SelectionSpec that refers by name to the TraversalSpec named "VisitFolders"
            // defined below. That name match is what lets the specs recurse, so the two strings
            // must stay identical.
            var visitFolders = new SelectionSpec { name = "VisitFolders" };

            // After reaching a compute resource's hosts, traversal goes back to folder visiting so
            // deeper inventory is still walked.
            computeResourceToHostSystem.selectSet = new SelectionSpec[] { visitFolders };

            //Move up the path from DataCenter to host folder
            var dataCenterToHostFolder = new TraversalSpec
            {
                name = "DataCenterToHostFolder",
                type = "Datacenter",
                path = "hostFolder",
                skip = false,
                selectSet = new SelectionSpec[] { visitFolders }
            };

            // Move down the tree, visiting all folders
            var visitFolder = new TraversalSpec
            {
                name = "VisitFolders",
                type = "Folder",
                path = "childEntity",
                skip = false,
                selectSet = new SelectionSpec[] { visitFolders, dataCenterToHostFolder, computeResourceToHostSystem }
            };

            // The folder spec is the entry point because the root folder the filter starts from is
            // a Folder.
            return visitFolder;
        }

        /// <summary>
        /// Runs the static query first when _cpuMhz is still null, so the hardware figures needed
        /// for the percentages exist before the changing statistics arrive. Then it checks the
        /// session, retrieves the variable paths and populates the fields from the first returned
        /// object.
        /// </summary>
        public void QueryVariableHostInformation(ref string log)
        {
            if (_cpuMhz == null)
                QueryStaticHostInformation(ref log);

            // Throws InvalidOperationException unless the session is authenticated or could be
            // renewed.
            QueryCheck(ref log);

            var pfSpec = GetHostQuery(VariableHostProperties);
            ObjectContent[] objContentArray = null;

            try
            {
                // Only WebException is caught below; SoapException and other errors reach the
                // caller unchanged.
                objContentArray = RetrieveProperties(new[] { pfSpec });
                if (objContentArray == null)
                    log += "\r\nQueryVariableHostInformation got null properties";
            }
            catch (System.Net.WebException ex)
            {
                log += string.Format("\r\nQueryVariableHostInformation exception: {0} - {1}", ex.Message, ex.StackTrace);
                // A timeout is recognised by its message and turned into TimeoutException; every
                // other WebException is rethrown as it was.
                if (ex.Message == "The operation has timed out")
                    throw new TimeoutException();
                throw;
            }
            // A null result has already been logged above and now also stops the query with an
            // exception.
            if (objContentArray == null)
                throw new InvalidOperationException("QueryVariableHostInformation got null properties");

            // Only the first returned object is read, so one instance reports a single host.
            PopulateVariableHostInformation(objContentArray[0], ref log);

            // Updated only after population succeeded, so a failed query leaves the age growing.
            lastVariableHostQueryTime = DateTime.Now;
        }

        public double SecondsSinceLastVariableHostQuery()
        {
            // Before any variable query this is about 2,592,000 seconds because of the field's
            // initial value.
            return (DateTime.Now - lastVariableHostQueryTime).TotalSeconds;
        }

        public double SecondsSinceLastStaticHostQuery()
        {
            // Same pattern as the variable age, measured from the last completed static query.
            return (DateTime.Now - lastStaticHostQueryTime).TotalSeconds;
        }

        /// <summary>
        /// Checks the session, retrieves the hardware paths for hosts under the root folder and
        /// populates the static fields from the first result. Unlike the variable query, it does
        /// not log a null result before throwing.
        /// </summary>
        public void QueryStaticHostInformation(ref string log)
        {
            QueryCheck(ref log);

            var pfSpec = GetHostQuery(StaticHostProperties);
            ObjectContent[] objContentArray = null;

            try
            {
                objContentArray = RetrieveProperties(new[] { pfSpec });
            }
            catch (System.Net.WebException ex)
            {
                log += string.Format("\r\nQueryStaticHostInformation exception: {0} {1}", ex.Message, ex.StackTrace);
                // Same timeout translation as the variable query: only the exact timeout message
                // becomes TimeoutException.
                if (ex.Message == "The operation has timed out")
                    throw new TimeoutException();
                throw;
            }
            if (objContentArray == null)
                throw new InvalidOperationException("QueryStaticHostInformation got null properties");

            PopulateStaticHostInformation(objContentArray[0], ref log);
            // Stamped only after PopulateStaticHostInformation returns without throwing.
            lastStaticHostQueryTime = DateTime.Now;
        }

        // Get more frequently changing host information.
        private void PopulateVariableHostInformation(ObjectContent hostSystemContent, ref string log)
        {
            // Values are unboxed with direct casts, so each path must arrive with exactly the type
            // cast to. Any other type throws InvalidCastException and stops the rest of the
            // population, including the datastore refresh below.
            foreach (var dp in hostSystemContent.propSet)
                switch (dp.name)
                {
                    case "summary.quickStats.overallCpuUsage":		// System wide CPU usage, in MHz
                        _cpuUsage = (int)dp.val;
                        break;
                    case "summary.quickStats.overallMemoryUsage":	// System wide memory usage, in MBytes
                        _memoryUsageMB = (int)dp.val;
                        break;
                    case "summary.runtime.bootTime":
                        // SpecifyKind labels the value as UTC without shifting its clock time.
                        _bootTimeUTC = DateTime.SpecifyKind((DateTime)dp.val, DateTimeKind.Utc);
                        break;
                    case "summary.runtime.powerState":                  // poweredOn, poweredOff, stanby, unknown
                        // A null or empty state becomes "Unknown"; otherwise the value's text form
                        // is stored.
                        if (dp.val == null || dp.val.ToString() == "")
                            _powerState = _powerUnknown;
                        else
                            _powerState = dp.val.ToString();
                        break;
                    case "summary.quickStats.uptime":	// System uptime, in seconds
                        _upTime = (int)dp.val;
                        break;
                    case "summary.runtime.healthSystemRuntime":
                        // Hands the whole health value to GetHostHealthStatus, which rebuilds the
                        // CPU, memory, storage and sensor lists.
                        GetHostHealthStatus(dp);
                        break;
                    default:
                        break;
                }
            // if this is a multi-host list manager, then we don't want to destroy existing hosts' datastores because
            // this class instance has no data on them (yet?).
            _listDatastores.Clear();
            // Datastores are tagged with _name, which only the static query sets. Because this
            // method runs only after the static query has filled _cpuMhz, the name is normally
            // present. If no "datastore" property came back, the list ends up empty.
            _listDatastores.AddRange(PopulateDatastoreInformation(hostSystemContent, _name, ref log));

            // Capacity is cores times MHz per core. For example, 4 cores at 2500 MHz give 10000
            // MHz, and a usage of 2500 MHz rounds to 25. When any input is null the previous
            // percentage is kept.
            if (CpuUsage != null && CpuMhz != null && NumberOfCpuCores != null)
                _cpuUsagePercentage = (int)Math.Round((double)CpuUsage / ((double)NumberOfCpuCores * (double)CpuMhz) * 100.0);

            // Used over installed memory. For example, 3000 of 8000 MB is 37.5, which Math.Round's
            // default half-to-even rounding makes 38. The previous value is kept when either input
            // is null.
            if (MemoryUsageMB != null && MemoryInstalledMB != null)
                _memoryUsagePercentage = (int)Math.Round(((double)MemoryUsageMB / (double)MemoryInstalledMB) * 100.0);
        }

        // Get the largely static host information.
        private void PopulateStaticHostInformation(ObjectContent hostSystemContent, ref string log)
        {
            // Hardware figures are unboxed with exact-type casts, so counts must arrive as short
            // and sizes as long or int, just as the cases below expect.
            foreach (var dp in hostSystemContent.propSet)
                switch (dp.name)
                {
                    case "name":
                        // "as string" yields null, not an exception, if the value is not a string.
                        _name = dp.val as string;
                        break;
                    case "hardware.biosInfo.biosVersion":
                        _biosVersion = dp.val.ToString();
                        break;
                    case "hardware.biosInfo.releaseDate":
                        _biosReleaseDate = (DateTime)dp.val;
                        break;
                    case "hardware.systemInfo": // hardware identification information as defined by the manufacturer.
                        var hwInfo = dp.val as HostSystemInfo;
                        // Vendor and model come from the manufacturer's system information object.
                        _systemVendor = hwInfo.vendor;
                        _systemModel = hwInfo.model;
                        break;
                    case "summary.runtime.bootTime":
                        _bootTimeUTC = DateTime.SpecifyKind((DateTime)dp.val, DateTimeKind.Utc);
                        break;
                    case "summary.hardware.memorySize":
                        // Converts bytes to MB with two integer divisions, for example 17179869184
                        // / 1024 / 1024 = 16384, before narrowing to int.
                        _memoryInstalledMB = (int)((long)dp.val / 1024 / 1024);
                        break;
                    case "summary.hardware.cpuModel":
                        _cpuModel = dp.val as string;
                        break;
                    case "summary.hardware.cpuMhz":
                        _cpuMhz = (int)dp.val;
                        break;
                    case "summary.hardware.numCpuCores":
                        // Core, package and thread counts are cast to short, so these paths must
                        // arrive boxed as short.
                        _cpuCoreCount = (short)dp.val;
                        break;
                    case "summary.hardware.numCpuPkgs":
                        _cpuPackageCount = (short)dp.val;
                        break;
                    case "summary.hardware.numCpuThreads":
                        _cpuThreadCount = (short)dp.val;
                        break;
                    case "summary.hardware.numNics":
                        _nicCount = (int)dp.val;
                        break;
                    default:
                        break;
                }
        }

        /// <summary>
        /// Scans the host's returned properties for "datastore" and collects the datastore details
        /// for each occurrence, tagging them with hostName.
        /// </summary>
        private List<VMwareDatastore> PopulateDatastoreInformation(ObjectContent hostSystemContent, String hostName, ref string log)
        {
            var retsList = new List<VMwareDatastore>();
            foreach (var dp in hostSystemContent.propSet)
            {
                if (dp.name == "datastore")
                    retsList.AddRange(GetDatastoreInformation(dp, hostName, ref log));
            }
            return retsList;
        }

        /// <summary>
        /// Checks the session, queries every VirtualMachine reachable from the root folder and
        /// rebuilds the cached VM list. A null result is logged and treated as an empty array, so
        /// the list and counts reset to empty instead of throwing.
        /// </summary>
        public void QueryVirtualMachineInformation(ref string log)
        {
            QueryCheck(ref log);

            var pfSpec = GetVMQuery();
            ObjectContent[] objContentArray = null;

            try
            {
                // retrieve the values of all the filtered properties
                objContentArray = RetrieveProperties(new[] { pfSpec });
                if (objContentArray == null)
                    log += "\r\nQueryVirtualMachineInformation got null properties";
            }
            catch (System.Net.WebException ex)
            {
                log += string.Format("\r\nQueryVirtualMachineInformation exception: {0} {1}", ex.Message, ex.StackTrace);
                // Timeouts become TimeoutException; other WebExceptions are rethrown unchanged.
                if (ex.Message == "The operation has timed out")
                    throw new TimeoutException();
                throw;
            }

            PopulateVirtualMachineInformation(objContentArray ?? new ObjectContent[0], ref log);
        }

        public int SecondsSinceLastVMListRetrieval()
        {
            // 9999 stands in for "never retrieved", so any age threshold a caller compares against
            // is exceeded.
            if (_listVMsTime == null)
                return 9999;

            // Truncated to whole seconds by the int cast.
            return (int)(DateTime.Now - (DateTime)_listVMsTime).TotalSeconds;
        }

        /// <summary>
        /// Resets both counters and replaces the list before the loop, and stamps _listVMsTime at
        /// the start. Each ObjectContent is one VM, and its properties are matched by name into a
        /// VMWareVMStatus.
        /// </summary>
        private void PopulateVirtualMachineInformation(IEnumerable<ObjectContent> virtualMachineContent, ref string log)
        {
            _runningVirtualMachineCount = 0;
            _virtualMachineCount = 0;

            _listVMs = new List<VMWareVMStatus>();
            _listVMsTime = DateTime.Now;
            foreach (ObjectContent objectContent in virtualMachineContent)
            {
                // Every returned object counts as a VM; only those reported as poweredOn also
                // increase the running count further down.
                ++_virtualMachineCount;
                VMWareVMStatus vms = new VMWareVMStatus();
                foreach (DynamicProperty dy in objectContent.propSet)
                {
                    if (dy.name == "name")
                    {
                        vms.m_name = dy.val as String;
                    }
                    else if (dy.name == "runtime.consolidationNeeded")
                    {
                        // The flags and quick stats are unboxed with exact-type casts, so a
                        // missing or differently typed value throws and ends the population.
                        vms.m_bConsolidationNeeded = (bool)dy.val;
                    }
                    else if (dy.name == "runtime.paused")
                    {
                        vms.m_bPaused = (bool)dy.val;
                    }
                    else if (dy.name == "guest.guestKernelCrashed")
                    {
                        vms.m_bGuestKernelCrashed = (bool)dy.val;
                    }
                    else if (dy.name == "guest.guestState")
                    {
                        String s = dy.val as String;
                        // Maps the server's camel-case guest state strings onto the lower-case
                        // enum. Any other text, or a non-string value, becomes none.
                        if (s == "running")
                            vms.m_guestState = VMWareVMStatusConsts.guestState.running;
                        else if (s == "shuttingDown")
                            vms.m_guestState = VMWareVMStatusConsts.guestState.shuttingdown;
                        else if (s == "resetting")
                            vms.m_guestState = VMWareVMStatusConsts.guestState.resetting;
                        else if (s == "standby")
                            vms.m_guestState = VMWareVMStatusConsts.guestState.standby;
                        else if (s == "notRunning")
                            vms.m_guestState = VMWareVMStatusConsts.guestState.notrunning;
                        else if (s == "unknown")
                            vms.m_guestState = VMWareVMStatusConsts.guestState.unknown;
                        else
                            vms.m_guestState = VMWareVMStatusConsts.guestState.none;
                    }
                    else if (dy.name == "summary.quickStats.hostMemoryUsage")
                    {
                        vms.m_hostMemoryUsageMB = (int)dy.val;
                    }
                    else if (dy.name == "summary.quickStats.overallCpuDemand")
                    {
                        vms.m_overallCpuDemandMHz = (int)dy.val;
                    }
                    else if (dy.name == "summary.quickStats.uptimeSeconds")
                    {
                        vms.m_uptimeSeconds = (int)dy.val;
                    }
                    else if (dy.name == "summary.vm")
                    {
                        // The VM's own reference is kept so GetVMCounterValues can address it in
                        // performance queries and match results back by Value.
                        vms.m_vmRef =  (ManagedObjectReference)dy.val;
                    }
                    else if (dy.name == "runtime.powerState")
                    {
                        // Only the three known power states are accepted. Any other value throws
                        // ArgumentOutOfRangeException after _listVMs has already been replaced,
                        // leaving it with the VMs added so far.
                        switch ((VirtualMachinePowerState)dy.val)
                        {
                            case VirtualMachinePowerState.poweredOff: vms.m_powerState = VMWareVMStatusConsts.virtualMachinePowerState.poweredOff; break;
                            case VirtualMachinePowerState.poweredOn: 
                                vms.m_powerState = VMWareVMStatusConsts.virtualMachinePowerState.poweredOn;
                                ++_runningVirtualMachineCount;
                                break;
                            case VirtualMachinePowerState.suspended: vms.m_powerState = VMWareVMStatusConsts.virtualMachinePowerState.suspended; break;
                            default: throw new ArgumentOutOfRangeException();
                        }
                    }
                }
                _listVMs.Add(vms);
            }
        }

        /// <summary>
        /// Same recursive folder walk as the host traversal, except that a Datacenter leads to its
        /// vmFolder, so only VM inventory is reached.
        /// </summary>
        private static TraversalSpec GetVMTraversalSpec()
        {
            var visitFolders = new SelectionSpec { name = "VisitFolders" };

            // Move from a DataCenter to its VM folder
            var dataCenterToVMFolder = new TraversalSpec
            {
                name = "DataCenterToVMFolder",
                type = "Datacenter",
                path = "vmFolder",
                skip = false,
                selectSet = new SelectionSpec[] { visitFolders }
            };

            // Move down the tree, visiting all folders
            var visitFolder = new TraversalSpec
            {
                name = "VisitFolders",
                type = "Folder",
                path = "childEntity",
                skip = false,
                selectSet = new SelectionSpec[] { visitFolders, dataCenterToVMFolder }
            };

            return visitFolder;
        }

        /// <summary>
        /// Builds a filter over every VirtualMachine under the root folder. Any exception while
        /// building it makes the method return null.
        /// </summary>
        private PropertyFilterSpec GetVMQuery()
        {
            try
            {
                var traversalSpec = GetVMTraversalSpec();
                var vmProperties = new[] {
                    "runtime.powerState",
                    "runtime.consolidationNeeded",
                    "runtime.paused",
                    "guest.guestKernelCrashed",
                    "guest.guestState",
                    "summary.quickStats.hostMemoryUsage",
                    "summary.quickStats.overallCpuDemand",
                    "summary.quickStats.uptimeSeconds",
                    "summary.vm"
                };
                var propertySpecs = new PropertySpec[vmProperties.Length];
                for (var i = 0; i < vmProperties.Length; i++)
                    propertySpecs[i] = new PropertySpec { all = false, pathSet = new[] { "name", vmProperties[i] }, type = "VirtualMachine" };
                var objectSpec = new ObjectSpec { obj = _sic.rootFolder, skip = true, selectSet = new SelectionSpec[] { traversalSpec } };
                var objSpec = new[] { objectSpec };
                var pfSpec = new PropertyFilterSpec { propSet = propertySpecs, objectSet = objSpec };
                return pfSpec;
            }
            catch (Exception)
            {
            }
            return null;
        }

        #endregion

        #region Performance counters

        /// <summary>If no perf counters are found, calls LoadPerformanceCounterDefs() and then returns the results.</summary>
        public Dictionary<int, VMWarePerformanceCounterDef> GetLoadPerformanceCounterDefs()
        {
            // only want to retrieve every so often from VMWare if we know we have nothing
            // in our local cache: database or static memory.
            // The only time we'll want to refresh our cache is if attempts to query CPU info fail.
            if (!HaveVMWarePerfCounters())
                LoadPerformanceCounterDefs();

            // Returns the field itself, not a copy, so a later LoadPerformanceCounterDefs clears
            // and refills the same dictionary the caller holds.
            return _idToCounterDefMap;
        }

        /// <summary>This can be kinda slow to retrieve.  This retrieves all counters on the ESX host.</summary>
        public void LoadPerformanceCounterDefs()
        {
            // Both maps are cleared first because Add throws on an existing key, and a reload
            // would otherwise hit every earlier id and name.
            _idToCounterDefMap.Clear();
            _counterNametoIDMap.Clear();

            // Both references come from the service content read in Connect, so this needs a
            // connected client.
            var perfMgrRef = _sic.perfManager;
            var propCollectorRef = _sic.propertyCollector;

            // Create Object Spec
            var objSpec = new ObjectSpec();
            objSpec.obj = perfMgrRef;

            // Create Property Spec
            var propSpec = new PropertySpec();
            propSpec.type = "PerformanceManager";
            propSpec.pathSet = new string[] { "perfCounter" };

            // Create PropertyFilterSpec using the PropertySpec and ObjectPec
            // created above
            var spec = new PropertyFilterSpec();

            // First specify the object for which the properties are required
            spec.objectSet = new ObjectSpec[] { objSpec };

            // Next specify the Property for that object
            spec.propSet = new PropertySpec[] { propSpec };

            // Retrieve properties synchronously.
            var specArray = new PropertyFilterSpec[] { spec };
            // RetrieveOptions is used to initiate a sequential retrieval of matching objects and their relevant properties. 
            var retOps = new RetrieveOptions();
            // Calls the service directly rather than through RetrieveProperties, so it does not
            // update _lastOperationTimeStamp.
            var propSetResults = _service.RetrievePropertiesEx(propCollectorRef, specArray, retOps);
            // Starts as an empty array so the conversion loop does nothing when no objects or
            // properties come back.
            PerfCounterInfo[] perfCntrInfoArray = new PerfCounterInfo[] { };
            if (propSetResults != null)
            {
                // Dig through the ObjectContent structure to extract the
                // results we want
                foreach (var objectContent in propSetResults.objects)
                {
                    var dynamicProperty = objectContent.propSet;
                    if (dynamicProperty != null)
                    {
                        // There is only one property in our query and that is
                        // the perfCounter property of PerformanceManager. The value
                        // of the perfCounter property is a PerfCounterInfo array
                        foreach (var val in dynamicProperty)
                        {
                            // The query asks for one property, so this loop sets the array once;
                            // if more came back, the last one would be used.
                            perfCntrInfoArray = (PerfCounterInfo[])val.val;
                        }
                    }
                }
            }

            // now convert the id, counter info to our struct and populate the lists.
            int maxCounterDefID = 0;
            foreach (var perfCntrInfo in perfCntrInfoArray)
            {
                int counterID = perfCntrInfo.key;
                // Tracks the highest server id so the synthetic counters below get ids above every
                // real one.
                maxCounterDefID = Math.Max(maxCounterDefID, counterID);
                var gi = perfCntrInfo.groupInfo;
                var gi_key = gi.key;
                var ni = perfCntrInfo.nameInfo;
                var ni_key = ni.key;
                var ri = perfCntrInfo.rollupType;
                // Builds names of the form group.name.ROLLUP. For example, group "cpu", name
                // "usage" and rollup average give "cpu.usage.AVERAGE", which is the form callers
                // must pass to GetVMCounterValues.
                var counterName = gi_key + "." + ni_key + "." + ri.ToString().ToUpper();
                var cd = new VMWarePerformanceCounterDef();
                cd.m_counterID = counterID;
                cd.m_counterName = counterName;
                cd.m_unit = perfCntrInfo.unitInfo.key;
                cd.m_description = (perfCntrInfo.nameInfo as Description).summary;
                _idToCounterDefMap.Add(counterID, cd);
                // Both maps get one entry per counter, so each id and each composed name must be
                // unique or Add throws.
                _counterNametoIDMap.Add(counterName, counterID);
            }

            // Add a few custom counters:
            var cd0 = new VMWarePerformanceCounterDef();
            // Eight synthetic counters follow in a fixed order. If the highest server id is 500,
            // pavm.powerState gets 501 and pavm.uptimeSeconds gets 508.
            cd0.m_counterID = ++maxCounterDefID;
            cd0.m_counterName = "pavm.powerState";
            cd0.m_unit = "number";
            cd0.m_description = "1=powered on, 2=powered off, 3=suspended";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);

            // The variable is reused for each synthetic counter; each block creates a new object
            // before filling it, so no map entry is shared.
            cd0 = new VMWarePerformanceCounterDef();
            cd0.m_counterID = ++maxCounterDefID;
            cd0.m_counterName = "pavm.bDiskConsolidationNeeded";
            cd0.m_unit = "bool";
            cd0.m_description = "Disk consolidation needed.  0=false, 1=true";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);

            cd0 = new VMWarePerformanceCounterDef();
            cd0.m_counterID = ++maxCounterDefID;
            cd0.m_counterName = "pavm.bPaused";
            cd0.m_unit = "bool";
            cd0.m_description = "Whether the virtual machine is paused, or not.  0=false, 1=true";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);

            cd0 = new VMWarePerformanceCounterDef();
            cd0.m_counterID = ++maxCounterDefID;
            cd0.m_counterName = "pavm.bGuestKernelCrashed";
            cd0.m_unit = "bool";
            cd0.m_description = "Guest operating system's kernel crash state.  0=not crashed, 1=guest has crashed";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);

            cd0 = new VMWarePerformanceCounterDef();
            cd0.m_counterID = ++maxCounterDefID;
            // GetVMCounterValues fills this counter from the cast guest-state enum of the cached
            // VM status.
            cd0.m_counterName = "pavm.guestState";
            cd0.m_unit = "bool";
            cd0.m_description = "State of the guest kernel.  1=running, 2=shutting down, 3=resetting, 4=standby, 5=not running, 6=unknown";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);

            cd0 = new VMWarePerformanceCounterDef();
            cd0.m_counterID = ++maxCounterDefID;
            // Value comes from the VM's cached summary.quickStats.hostMemoryUsage, not from the
            // server's performance manager.
            cd0.m_counterName = "pavm.hostMemoryUsageMB";
            cd0.m_unit = "number";
            cd0.m_description = "Host memory utilization statistics, in MB. This is also known as consumed host memory. This is between 0 and the configured resource limit. Valid while the virtual machine is running. This includes the overhead memory of the VM.";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);

            cd0 = new VMWarePerformanceCounterDef();
            cd0.m_counterID = ++maxCounterDefID;
            cd0.m_counterName = "pavm.overallCpuDemandMHz";
            cd0.m_unit = "number";
            cd0.m_description = "Basic CPU performance statistics, in MHz. Valid while the virtual machine is running.";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);

            cd0 = new VMWarePerformanceCounterDef();
            cd0.m_counterID = ++maxCounterDefID;
            cd0.m_counterName = "pavm.uptimeSeconds";
            cd0.m_unit = "number";
            cd0.m_description = "The system uptime of the VM in seconds.";
            _idToCounterDefMap.Add(maxCounterDefID, cd0);
            _counterNametoIDMap.Add(cd0.m_counterName, maxCounterDefID);
        }

        // Returns VMPerformanceCounterValues[] where there will be values for each VM requested and all counters in counterNames
        public List<VMPerformanceCounterValue> GetVMCounterValues(string[] vmNames, string[] counterNames, ref string errMsg)
        {
            // Counter definitions are loaded lazily on first use, since names must be translated
            // to ids below.
            if (_idToCounterDefMap.Count == 0)
                LoadPerformanceCounterDefs();

            bool vmsRetrievalNeeded = false;
            // The VM list is fetched only when empty. The flag records that it was just fetched,
            // so the synthetic-counter step below does not fetch it a second time.
            if (_listVMs.Count == 0)
            {
                vmsRetrievalNeeded = true;
                var log = "";
                QueryVirtualMachineInformation(ref log);
            }

            // we will return what we actually retrieved from the server.  This is not necessarily the number of counters or VMs requested.
            // Errors (hidden from the user) may occur because they requested counters the server does not support.
            var ret = new List<VMPerformanceCounterValue>();

            // build an array of the VM MORs to retrieve
            var listVMRefs = new List<ManagedObjectReference>();
            // VM names must match exactly. Unknown names are dropped, and when names repeat only
            // the first cached VM with that name is used.
            foreach (var vmName in vmNames)
                foreach (var vms in _listVMs)
                    if (vms.m_name == vmName)
                    {
                        listVMRefs.Add(vms.m_vmRef);
                        break;
                    }

            if (listVMRefs.Count == 0)
            {
                // errMsg is assigned only on these failure paths; otherwise it keeps whatever the
                // caller passed in.
                errMsg = "No VMs found with the specified names.";
                return ret;
            }

            var vmCounterParamCount = 0;
            // build an array of the counter names to retrieve
            var listCounterRefs = new List<PerfMetricId>();
            for (var counterIndex = 0; counterIndex < counterNames.Length; counterIndex++)
            {
                // Any name containing "pavm." anywhere is treated as synthetic and counted instead
                // of being sent to the server.
                if (-1 != counterNames[counterIndex].IndexOf("pavm."))
                    vmCounterParamCount++;
                else
                {
                    var refs = new PerfMetricId();
                    try
                    {
                        // The dictionary indexer throws KeyNotFoundException for names the server
                        // lacks. The empty catch drops those names, so they simply produce no
                        // results.
                        refs.counterId = _counterNametoIDMap[counterNames[counterIndex]];
                        refs.instance = ""; // the instance part of the metric id. We populate this with an empty string since none of the metrics have multiple instances. There is one possible exception: datastore.capacity is set to the id of the datastore. 
                        listCounterRefs.Add(refs);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (listCounterRefs.Count + vmCounterParamCount == 0)
            {
                errMsg = "No valid (supported by this ESX server) counter names found.";
                return ret;
            }

            // One PerfQuerySpec per VM with a 300-second interval, and maxSample = 1, which limits
            // each metric to the most recent sample.
            var intervalId = 300;
            var perfQuerySpec = new List<PerfQuerySpec>();
            foreach (var vmr in listVMRefs)
            {
                var spec = new PerfQuerySpec();
                spec.entity = vmr;
                spec.intervalId = intervalId;
                spec.maxSample = 1;
                spec.maxSampleSpecified = true;
                spec.format = "normal";
                // Every VM gets the same metric list. When it is empty, the specs are built but
                // never sent, because QueryPerf runs only when real counters exist.
                spec.metricId =listCounterRefs.ToArray();
                perfQuerySpec.Add(spec);
            }
            if (vmCounterParamCount != 0)
            {
                // Refreshes the cached VM states so synthetic values reflect the server now,
                // unless the list was fetched at the start of this call.
                if (!vmsRetrievalNeeded)
                {
                    var log = "";
                    QueryVirtualMachineInformation(ref log);
                }
                // Produces one value per synthetic counter and VM, timestamped with the local time
                // of this call and with unit "unknown".
                for (var counterIndex = 0; counterIndex < counterNames.Length; counterIndex++)
                {
                    if (-1 != counterNames[counterIndex].IndexOf("pavm."))
                    {
                        foreach (var vmName in vmNames)
                        {
                            VMWareVMStatus vms = null;
                            foreach (var vmsx in _listVMs)
                            {
                                if (vmsx.m_name == vmName)
                                {
                                    vms = vmsx;
                                    break;
                                }
                            }
                            if (vms != null)
                            {
                                var val = new VMPerformanceCounterValue();
                                val.m_values = new Dictionary<DateTime, double>();
                                val.m_vmName = vmName;
                                val.m_counterName = counterNames[counterIndex];
                                val.m_unit = "unknown";

                                // Booleans become 1 or 0, and enums their integer value, so every
                                // synthetic reading fits the double-valued dictionary.
                                if (counterNames[counterIndex] == "pavm.powerState")
                                    val.m_values.Add(DateTime.Now, (int)vms.m_powerState);
                                else if (counterNames[counterIndex] == "pavm.bDiskConsolidationNeeded")
                                    val.m_values.Add(DateTime.Now, vms.m_bConsolidationNeeded ? 1 : 0);
                                else if (counterNames[counterIndex] == "pavm.bPaused")
                                    val.m_values.Add(DateTime.Now, vms.m_bPaused ? 1 : 0);
                                else if (counterNames[counterIndex] == "pavm.bGuestKernelCrashed")
                                    val.m_values.Add(DateTime.Now, vms.m_bGuestKernelCrashed ? 1 : 0);
                                else if (counterNames[counterIndex] == "pavm.guestState")
                                    val.m_values.Add(DateTime.Now, (int)vms.m_guestState);
                                else if (counterNames[counterIndex] == "pavm.hostMemoryUsageMB")
                                    val.m_values.Add(DateTime.Now, vms.m_hostMemoryUsageMB);
                                else if (counterNames[counterIndex] == "pavm.overallCpuDemandMHz")
                                    val.m_values.Add(DateTime.Now, vms.m_overallCpuDemandMHz);
                                else if (counterNames[counterIndex] == "pavm.uptimeSeconds")
                                    val.m_values.Add(DateTime.Now, vms.m_uptimeSeconds);
                                // A "pavm." name matching none of the branches adds nothing, so
                                // its entry is dropped.
                                if (val.m_values.Count > 0)
                                    ret.Add(val);
                            }
                        }
                    }
                }
            }

            if (listCounterRefs.Count != 0)
            {
                // QueryPerf returns EntityMetricBase[].  From there, SampleInfo and EntityMetric are populated but not the "value" field.
                // We then must cast the EntityMetricBase object to a PerfEntityMetric object before accessing the value field to get the actual metric data.
                var perfData = _service.QueryPerf(_sic.perfManager, perfQuerySpec.ToArray());

                if (perfData != null)
                {
                    // Each returned element is cast to PerfEntityMetric by the foreach; an element
                    // of another type would throw InvalidCastException.
                    foreach (PerfEntityMetric entity in perfData)
                    {
                        // Each value in the entity is one metric series for that VM, and each
                        // series becomes its own result entry.
                        foreach (var val in entity.value)
                        {
                            var vmAndMetrics = new VMPerformanceCounterValue();
                            vmAndMetrics.m_values = new Dictionary<DateTime, double>();
                            // The VM name is recovered by matching the entity reference's Value
                            // against the cached VM references; unmatched entities are skipped.
                            var entityId = entity.entity.Value;
                            foreach (var vms in _listVMs)
                                if (vms.m_vmRef.Value == entityId)
                                {
                                    vmAndMetrics.m_vmName = vms.m_name;
                                    break;
                                }
                            if (vmAndMetrics.m_vmName != null)
                            {
                                // The id came from the loaded map when building the query, so the
                                // lookup finds the definition for every metric that was requested.
                                var counterDef = _idToCounterDefMap[val.id.counterId];
                                vmAndMetrics.m_counterName = counterDef.m_counterName;
                                vmAndMetrics.m_unit = counterDef.m_unit;
                                // Values of percent-unit counters are divided by 100, so a raw
                                // 2537 becomes 25.37.
                                bool convertValToPercent = counterDef.m_unit == "percent";

                                // Because we spec VMware to have veiws on counters based on groups of counters we're interested in,
                                // they all have the same unit.  So we can assume all resultant unit values in each structure below will all have
                                // the same unit value (m_unit).
                                var metrics = (PerfMetricIntSeries)val;
                                // k pairs each sample's timestamp with the series value at the
                                // same position.
                                var k = 0;
                                foreach (var sampleInfo in entity.sampleInfo)
                                {
                                    var sampleValue = (int)metrics.value[k];
                                    if (convertValToPercent)
                                        vmAndMetrics.m_values.Add(sampleInfo.timestamp, sampleValue / 100.0);
                                    else
                                        vmAndMetrics.m_values.Add(sampleInfo.timestamp, sampleValue);
                                    k++;
                                }
                                ret.Add(vmAndMetrics);
                            }
                        }
                    }
                }
                // Set only when nothing at all came back, synthetic values included.
                if (ret.Count == 0)
                    errMsg = "No performance data retrieved.";
            }
            return ret;
        }


        #endregion

        #region Properties

        /// <summary>
        /// Returns the local time at which this instance was constructed.
        /// </summary>
        public DateTime CreatedTime()
        {
            return createTime;
        }

        public string CpuModel
        {
            get { return _cpuModel; }
        }
        public int? CpuMhz
        {
            get { return _cpuMhz; }
        }
        public int? MemoryInstalledMB
        {
            get { return _memoryInstalledMB; }
        }
        public short? NumberOfCpuCores
        {
            get { return _cpuCoreCount; }
        }
        public short? NumberOfCpuPackages
        {
            get { return _cpuPackageCount; }
        }
        public short? CpuThreadCount
        {
            get { return _cpuThreadCount; }
        }
        public int? NicCount
        {
            get { return _nicCount; }
        }

        public string BiosVersion
        {
            get { return _biosVersion; }
        }
        public DateTime? BiosReleaseDate
        {
            get { return _biosReleaseDate; }
        }
        public DateTime? BootTimeUTC
        {
            get { return _bootTimeUTC; }
        }
        public string PowerState
        {
            get { return _powerState; }
        }
        /// <summary>
        /// Overall host CPU usage in MHz, from the last variable query.
        /// </summary>
        public int? CpuUsage
        {
            get { return _cpuUsage; }
        }
        public int? MemoryUsageMB
        {
            get { return _memoryUsageMB; }
        }
        /// <summary>
        /// Host uptime in seconds, from the last variable query.
        /// </summary>
        public int? UpTime
        {
            get { return _upTime; }
        }
        /// <summary>
        /// Null until a variable query finds CPU usage, clock speed and core count all present.
        /// </summary>
        public int? CpuUsagePercentage
        {
            get { return _cpuUsagePercentage; }
        }
        public int? MemoryUsagePercentage
        {
            get { return _memoryUsagePercentage; }
        }
        public string SystemVendor
        {
            get { return _systemVendor; }
        }
        public string SystemModel
        {
            get { return _systemModel; }
        }
        public string HostName
        {
            get { return _name; }
        }

        /// <summary>
        /// -1 when the build text reported by the server is not a whole number; null before
        /// Connect.
        /// </summary>
        public int? VMWareBuild
        {
            get { return _vmWareBuild; }
        }
        public string VMWareProductName
        {
            get { return _vmWareProductName; }
        }
        public string VMWareVersion
        {
            get { return _vmWareVersion; }
        }
        /// <summary>
        /// Both VM counts stay null until the first VM query, and are reset to zero at the start of
        /// each one.
        /// </summary>
        public int? RunningVirtualMachineCount
        {
            get { return _runningVirtualMachineCount; }
        }
        public int? VirtualMachineCount
        {
            get { return _virtualMachineCount; }
        }
        #endregion

        #region private
        /// <summary>
        /// These values are written only by the populate methods and PopulateStaticHostData, and
        /// are read through the properties above.
        /// </summary>
        int? _cpuUsage;
        int? _memoryUsageMB;
        int? _upTime;
        int? _cpuUsagePercentage;
        int? _memoryUsagePercentage;
        string _systemModel;
        string _systemVendor;
        string _name;
        int? _virtualMachineCount;
        int? _vmWareBuild;
        string _vmWareProductName;
        string _vmWareVersion;
        int? _runningVirtualMachineCount;

        /// <summary>
        /// The two maps are always cleared and filled together, so every id has a matching name
        /// entry and the reverse.
        /// </summary>
        Dictionary<int, VMWarePerformanceCounterDef> _idToCounterDefMap = new Dictionary<int, VMWarePerformanceCounterDef>();
        Dictionary<string, int> _counterNametoIDMap = new Dictionary<string, int>();

        /// <summary>
        /// Null until Connect and again after Disconnect; every server call goes through it.
        /// </summary>
        private VimService _service;
        /// <summary>
        /// Non-null only after a successful Login. ConnectionState treats it as the sign of
        /// authentication.
        /// </summary>
        private UserSession _session;
        private ServiceContent _sic;
        /// <summary>
        /// ConnectionState uses this reference as its "connected" marker, so Connect sets it and
        /// Disconnect clears it.
        /// </summary>
        private ManagedObjectReference _svcRef;
        /// <summary>
        /// The credentials are kept after a successful login so QueryCheck can log in again on a
        /// stale session; a failed login empties them.
        /// </summary>
        private string _password="";
        private string _username="";
        /// <summary>
        /// Updated only by Login and RetrieveProperties. Other calls made straight on _service do
        /// not extend the 30-minute window.
        /// </summary>
        private DateTime _lastOperationTimeStamp;

        private void PopulateStaticHostData()
        {
            // Product name, version and build come from the service content's about information,
            // read once per Connect.
            _vmWareProductName = _sic.about.name;
            _vmWareVersion = _sic.about.version;
            var buildStr = _sic.about.build;
            int build;
            // A non-numeric build string gives -1, for example text with letters in it.
            if (int.TryParse(buildStr, out build))
                _vmWareBuild=build;
            else
                _vmWareBuild=-1;
        }

        public bool HaveVMWarePerfCounters()
        {
            return _idToCounterDefMap.Count > 0;
        }

        /// <summary>
        /// Disconnects any earlier client first, which also logs its session out. It then builds a
        /// new client for the host's SDK endpoint, reads the service content and records the about
        /// information. The session stays null, so the state afterwards is Connected.
        /// </summary>
        public void Connect()
        {
            if (_service != null)
                Disconnect();

            _service = new HostVimService
            {
                Url = "https://" + Server + "/sdk",
                CookieContainer = new System.Net.CookieContainer(),
                Timeout = 90000,
                CertificateValidation = CertificateValidation
            };

            // The well-known ServiceInstance reference from which the service content is read.
            _svcRef = new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" };
            try
            {
                _sic = _service.RetrieveServiceContent(_svcRef);
            }
            catch (AuthenticationException) { throw; }
            PopulateStaticHostData();
        }

        /// <summary>
        /// Clears the session first, so a failed attempt leaves the state at Connected. On success
        /// it stores the credentials and marks activity. The log records only the password's
        /// length.
        /// </summary>
        public bool Login(string username, string password, ref string log)
        {
            _session = null;
            try
            {
                _session = _service.Login(_sic.sessionManager, username, password, null);
                _username = username;
                _password = password;
                this._lastOperationTimeStamp = DateTime.Now;
                log += string.Format("\r\nSuccessfully logged in with Username={0}, PWLen={1}", username, password.Length);
                return true;
            }
            catch (SoapException ex)
            {
                _username = "";
                _password = "";
                log += string.Format("\r\nLogin exception.  Username={0}, PWLen={1}, Exception={2}\r\n{3}\r\n{4}", username, password.Length,
                    ex.Message, ex.Detail, ex.StackTrace);
                // Only an InvalidLoginFault detail becomes AuthenticationException. Other SOAP
                // faults are logged and the method returns false.
                if (ex.Detail?.FirstChild?.Name == "InvalidLoginFault")
                    throw new AuthenticationException("Username or password incorrect.");
            }
            catch (Exception ex)
            {
                _username = "";
                _password = "";
                log += string.Format("\r\nException logging in.  Username={0}, PWLen={1}, Exception={2}\r\n{3}", username, password.Length,
                    ex.Message, ex.StackTrace);
                // Non-SOAP failures are logged with the credentials emptied, then rethrown to the
                // caller.
                throw;
            }
            return false;
        }

        private void QueryCheck(ref string log)
        {
            // Any state other than Authenticated or a successfully renewed Stale ends in
            // InvalidOperationException.
            switch (this.ConnectionState)
            {
                case ConnectionState.Authenticated: break;
                case ConnectionState.Stale:
                    bool loggedIn = false;
                    if (AutomaticallyRefreshStaleConnection)
                    {
                        // A new login needs a stored username. If Login throws, for example
                        // AuthenticationException after a password change, that exception reaches
                        // the query's caller.
                        if (_username != "")
                        {
                            log += "\r\nStale connection - logging in again";
                            loggedIn = Login(_username, _password, ref log);
                        }
                        else
                            log += "\r\nStale connection - don't have credentials to login again";
                    }
                    if (!loggedIn)
                        throw new InvalidOperationException("Connection stale - Information can only be queried when ConnectionState is authenticated");
                    break;
                default:
                    // Covers Disconnected and Connected, naming the current state in the message.
                    throw new InvalidOperationException("Connection " + ConnectionState + " - Information can only be queried when ConnectionState is authenticated"); 
            }
        }

        /// <summary>By marking this method as public instead of private and calling it yourself, you can avoid errors in VMware if it logs in more than X times.</summary>
        public void Logout()
        {
            // Any error from the server's logout is swallowed, and the finally block always clears
            // the session so the state drops to Connected.
            if (_session != null)
            {
                try
                {
                    _service.Logout(_sic.sessionManager);
                }
                catch { }
                finally
                {
                    _session = null;
                }
            }
        }

        /// <summary>
        /// Logs out, disposes the client and clears the references, which makes ConnectionState
        /// report Disconnected. Stored credentials and cached data are kept.
        /// </summary>
        public void Disconnect()
        {
            if (_service != null)
            {
                Logout();
                _service.Dispose();
                _service = null;
                _sic = null;
                _svcRef = null;
            }
        }

        private bool CertificateValidation(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // Accepts the certificate when the TLS check found no problem, or when
            // IgnoreCertificateErrors is set at the moment of the handshake.
            return errors == SslPolicyErrors.None || IgnoreCertificateErrors;
        }

        // The host's own requests take its certificate check; the process's other connections keep theirs.
        private class HostVimService : VimService
        {
            /// <summary>
            /// Assigned by Connect right after construction, before any request is made.
            /// </summary>
            public RemoteCertificateValidationCallback CertificateValidation;

            protected override System.Net.WebRequest GetWebRequest(Uri uri)
            {
                // The client uses an https URL, so the base request is an HttpWebRequest and the
                // cast holds.
                var request = (System.Net.HttpWebRequest)base.GetWebRequest(uri);
                request.ServerCertificateValidationCallback = CertificateValidation;
                return request;
            }
        }

        /// <summary>
        /// Every property query runs through this wrapper so a successful round trip refreshes the
        /// staleness timestamp. A call that throws leaves the timestamp unchanged.
        /// </summary>
        private ObjectContent[] RetrieveProperties(PropertyFilterSpec[] propertyFilterSpecs)
        {
            var ret = _service.RetrieveProperties(_sic.propertyCollector, propertyFilterSpecs);
            _lastOperationTimeStamp = DateTime.Now;
            return ret;
        }

        /// <summary>
        /// Creates a server-side filter for the given object type and paths from the root folder
        /// through traversalSpec, with partial updates off. Any failure returns null instead of
        /// throwing.
        /// </summary>
        private ManagedObjectReference CreatePropertyFilter(string[] propertyArray, string objectType, TraversalSpec traversalSpec)
        {
            ManagedObjectReference filter = null;
            try
            {
                var propertySpec = new PropertySpec();
                propertySpec.all = false;
                propertySpec.pathSet = propertyArray;
                propertySpec.type = objectType;

                var propertySpecs = new[] { propertySpec };
                var objSpec = new ObjectSpec();
                objSpec.obj = _sic.rootFolder;
                objSpec.skip = true;

                var objSpecs = new ObjectSpec[] { objSpec };
                // Assigned after the array was built, which still works because the array holds
                // the same ObjectSpec object.
                objSpec.selectSet = new SelectionSpec[] { traversalSpec };

                var pSpec = new PropertyFilterSpec();
                pSpec.propSet = propertySpecs;
                pSpec.objectSet = objSpecs;

                filter = _service.CreateFilter(_sic.propertyCollector, pSpec, false);
            }
            catch (Exception)
            {
            }
            return filter;
        }

        #endregion

        #region utility

        /// <summary>Merge the second string array at the end of the first.</summary>
        private string[] MergeArray(string[] DestinationArray, string[] SourceArray)
        {
            // Array.Resize creates a larger copy, so the returned array is not the caller's
            // original when anything was appended. For example, {"a","b"} merged with {"c"} gives
            // {"a","b","c"}; with an empty source the original is returned unchanged.
            int originalLength = DestinationArray.Length;
            if (SourceArray.Length > 0)
                Array.Resize(ref DestinationArray, DestinationArray.Length + SourceArray.Length);

            for (int i = 0; i < SourceArray.Length; i++)
                DestinationArray[originalLength + i] = SourceArray[i];

            return DestinationArray;
        }

        private void GetHostHealthStatus(DynamicProperty healthSystemInfo)
        {
            // Hardware status is read before the sensor readings, and both come from the same
            // health value.
            GetHardwareStatus(healthSystemInfo);
            GetSystemStatus(healthSystemInfo);
        }
        private void GetSystemStatus(DynamicProperty healthSystemInfo)
        {
            if (healthSystemInfo != null)
            {
                // The value is cast directly to HealthSystemRuntime. The sensor list is replaced
                // only when the whole chain down to numericSensorInfo is present.
                var healthInfo = (HealthSystemRuntime)healthSystemInfo.val;

                if (healthInfo != null)
                    if (healthInfo.systemHealthInfo != null)
                        if (healthInfo.systemHealthInfo.numericSensorInfo != null)
                        {
                            _listNumericSensorStatus = new List<object>();
                            foreach (var ni in healthInfo.systemHealthInfo.numericSensorInfo)
                            {
                                var nis = new NumericSensorStatus();
                                nis.m_base_units = ni.baseUnits;
                                nis.m_curr_reading = ni.currentReading;
                                nis.m_status_key = ni.healthState.key;
                                nis.m_name = ni.name;
                                nis.m_rate_units = ni.rateUnits;
                                nis.m_sensor_type = ni.sensorType;
                                // The sensor's unit modifier is narrowed to int for storage.
                                nis.m_unit_modifier = (int)ni.unitModifier;
                                _listNumericSensorStatus.Add(nis);
                            }
                        }
            }
        }
        private void GetHardwareStatus(DynamicProperty healthSystemInfo)
        {
            if (healthSystemInfo != null)
            {
                // Each hardware list (CPU, memory, storage) is rebuilt only when its own array is
                // present, so a missing category keeps its earlier list.
                var healthInfo = (HealthSystemRuntime)healthSystemInfo.val;

                if (healthInfo != null)
                    if (healthInfo.hardwareStatusInfo != null)
                    {
                        if (healthInfo.hardwareStatusInfo.cpuStatusInfo != null)
                        {
                            _listCPUStatusInfo = new List<object>();

                            foreach (var ni in healthInfo.hardwareStatusInfo.cpuStatusInfo)
                            {
                                var ciH = new CPUHealthStatus();
                                ciH.m_name = ni.name;
                                // Only the status key and summary text are copied from each status
                                // element, alongside the element's name.
                                ciH.m_status_key = ni.status.key;
                                ciH.m_status_summary = ni.status.summary;
                                _listCPUStatusInfo.Add(ciH);
                            }
                        }
                        if (healthInfo.hardwareStatusInfo.memoryStatusInfo != null)
                        {
                            _listMemoryStatusInfo = new List<object>();
                            foreach (var ni in healthInfo.hardwareStatusInfo.memoryStatusInfo)
                            {
                                var miH = new MemoryHealthStatus();
                                miH.m_name = ni.name;
                                miH.m_status_key = ni.status.key;
                                miH.m_status_summary = ni.status.summary;
                                _listMemoryStatusInfo.Add(miH);
                            }
                        }
                        if (healthInfo.hardwareStatusInfo.storageStatusInfo != null)
                        {
                            _listStorageStatusInfo = new List<object>();
                            foreach (var ni in healthInfo.hardwareStatusInfo.storageStatusInfo)
                            {
                                var siH = new StorageHealthStatus();
                                siH.m_name = ni.name;
                                siH.m_status_key = ni.status.key;
                                siH.m_status_summary = ni.status.summary;
                                _listStorageStatusInfo.Add(siH);
                            }
                        }
                    }
            }
        }
        #endregion
    }
}
