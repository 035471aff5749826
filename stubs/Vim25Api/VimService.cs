// Stands in for VMware's vSphere Web Services SDK proxy (Vim25Api.VimService) and for the ESX host behind it.
// It speaks no SOAP: every call answers from an XML inventory file for the server named in Url (https://<server>/sdk),
// <folder>/<server>.xml, read afresh at each call from the folder named by the environment variable ESX_STANDIN_DIR.
// No file for the server: the call fails as an unreachable server does (WebException, name resolution failure).
// Login checks the file's user and password (a wrong pair throws the InvalidLoginFault SoapException); every query
// needs a login first (NotAuthenticatedFault otherwise).
//
// Inventory format. The attribute names of <host> and <vm> are vSphere property paths: a path asked for is answered
// from the attribute of that name, typed as vSphere types it; a path with no attribute is left out of the answer, as
// vSphere leaves out unset properties. Times are xsd:dateTime (end them in Z for UTC).
//   <esx user="root" password="secret" sampleTime="2024-05-01T12:00:00Z">   login; time of the latest perf sample
//     <about name="VMware ESXi" version="7.0.3" apiVersion="7.0.3.0" build="20328353"/>
//     <host name="esx01" hardware.biosInfo.biosVersion="2.13" hardware.biosInfo.releaseDate="2021-10-05T00:00:00Z"
//           hardware.systemInfo.vendor="Dell" hardware.systemInfo.model="R640" summary.hardware.cpuMhz="2400"
//           summary.hardware.cpuModel=".." summary.hardware.memorySize="bytes" summary.hardware.numCpuCores="10"
//           summary.hardware.numCpuPkgs="1" summary.hardware.numCpuThreads="20" summary.hardware.numNics="4"
//           summary.runtime.bootTime=".." summary.runtime.powerState="poweredOn" summary.quickStats.overallCpuUsage="MHz"
//           summary.quickStats.overallMemoryUsage="MB" summary.quickStats.uptime="seconds">
//       <cpu name=".." status="green" summary=".."/>      also <memory .../> and <storage .../>: hardware health
//       <sensor name=".." sensorType="fan" baseUnits="RPM" rateUnits="" currentReading="360000" unitModifier="-2" status="green"/>
//     </host>
//     <datastore id="ds-1" name="datastore1" capacity="bytes" freeSpace="bytes"/>
//     <vm id="vm-1" name="web01" runtime.powerState="poweredOn" guest.guestState="running" runtime.paused="false"
//         runtime.consolidationNeeded="false" guest.guestKernelCrashed="false" summary.quickStats.hostMemoryUsage="MB"
//         summary.quickStats.overallCpuDemand="MHz" summary.quickStats.uptimeSeconds="seconds">
//       <perf counter="2" value="1234"/>                     latest value of the counter with key 2
//     </vm>
//     <counter key="2" group="cpu" name="usage" rollup="average" unit="percent" summary="CPU usage as a percentage"/>
//   </esx>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;

namespace Vim25Api
{
    [WebServiceBinding(Name = "VimBinding", Namespace = "urn:vim25")]
    public class VimService : SoapHttpClientProtocol
    {
        public const string InventoryFolderVariable = "ESX_STANDIN_DIR";

        private bool m_loggedIn;
        private int m_filterCount;

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            XElement about = Inventory().Element("about");
            return new ServiceContent
            {
                rootFolder = Ref("Folder", "ha-folder-root"),
                propertyCollector = Ref("PropertyCollector", "ha-property-collector"),
                sessionManager = Ref("SessionManager", "ha-sessionmgr"),
                perfManager = Ref("PerformanceManager", "ha-perfmgr"),
                about = new AboutInfo
                {
                    name = (string)about.Attribute("name"),
                    version = (string)about.Attribute("version"),
                    apiVersion = (string)about.Attribute("apiVersion"),
                    build = (string)about.Attribute("build")
                }
            };
        }

        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            XElement esx = Inventory();
            m_loggedIn = userName == (string)esx.Attribute("user") && password == (string)esx.Attribute("password");
            if (!m_loggedIn)
                throw Fault("Cannot complete login due to an incorrect user name or password.", "InvalidLoginFault");
            return new UserSession();
        }

        public void Logout(ManagedObjectReference _this)
        {
            SessionInventory();
            m_loggedIn = false;
        }

        public void RefreshDatastore(ManagedObjectReference _this)
        {
            SessionInventory();
        }

        public ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates)
        {
            SessionInventory();
            return Ref("PropertyFilter", "filter-" + ++m_filterCount);
        }

        public RetrieveResult RetrievePropertiesEx(ManagedObjectReference _this, PropertyFilterSpec[] specSet, RetrieveOptions options)
        {
            ObjectContent[] objects = RetrieveProperties(_this, specSet);
            return objects.Length == 0 ? null : new RetrieveResult { objects = objects };
        }

        // One ObjectContent per object found, holding the paths of every PropertySpec for its type.
        // PropertySpec.all and ObjectSpec.skip are not looked at: the generated proxy sends them only with their
        // *Specified flags, which the client never sets.
        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
        {
            XElement esx = SessionInventory();
            var found = new List<ObjectContent>();
            var props = new Dictionary<string, List<DynamicProperty>>();
            foreach (PropertyFilterSpec spec in specSet)
                foreach (ObjectSpec start in spec.objectSet)
                    foreach (PropertySpec propSpec in spec.propSet)
                        foreach (XElement item in Objects(esx, propSpec.type, start.obj))
                        {
                            ManagedObjectReference mor = RefOf(propSpec.type, item);
                            string id = mor.type + ":" + mor.Value;
                            if (!props.ContainsKey(id))
                            {
                                props[id] = new List<DynamicProperty>();
                                found.Add(new ObjectContent { obj = mor });
                            }
                            foreach (string path in propSpec.pathSet)
                            {
                                object val = Value(esx, propSpec.type, item, path);
                                if (val != null && !props[id].Any(p => p.name == path))
                                    props[id].Add(new DynamicProperty { name = path, val = val });
                            }
                        }
            foreach (ObjectContent content in found)
                content.propSet = props[content.obj.type + ":" + content.obj.Value].ToArray();
            return found.ToArray();
        }

        // One PerfEntityMetric per VM that has a latest value for any counter asked for
        public PerfEntityMetricBase[] QueryPerf(ManagedObjectReference _this, PerfQuerySpec[] querySpec)
        {
            XElement esx = SessionInventory();
            DateTime sampleTime = (DateTime)esx.Attribute("sampleTime");
            var ret = new List<PerfEntityMetricBase>();
            foreach (PerfQuerySpec spec in querySpec)
            {
                XElement vm = esx.Elements("vm").FirstOrDefault(e => (string)e.Attribute("id") == spec.entity.Value);
                if (vm == null)
                    continue;
                var series = new List<PerfMetricSeries>();
                foreach (PerfMetricId id in spec.metricId)
                {
                    XElement perf = vm.Elements("perf").FirstOrDefault(e => (int)e.Attribute("counter") == id.counterId);
                    if (perf != null)
                        series.Add(new PerfMetricIntSeries
                        {
                            id = new PerfMetricId { counterId = id.counterId, instance = id.instance },
                            value = new[] { (long)perf.Attribute("value") }
                        });
                }
                if (series.Count > 0)
                    ret.Add(new PerfEntityMetric
                    {
                        entity = spec.entity,
                        sampleInfo = new[] { new PerfSampleInfo { timestamp = sampleTime, interval = spec.intervalId } },
                        value = series.ToArray()
                    });
            }
            return ret.ToArray();
        }

        // The inventory of the server named in Url
        private XElement Inventory()
        {
            string server = new Uri(Url).Host;
            string folder = Environment.GetEnvironmentVariable(InventoryFolderVariable);
            string path = string.IsNullOrEmpty(folder) ? "" : Path.Combine(folder, server + ".xml");
            if (!File.Exists(path))
                throw new WebException(string.Format("The remote name could not be resolved: '{0}'", server), WebExceptionStatus.NameResolutionFailure);
            return XElement.Load(path);
        }

        private XElement SessionInventory()
        {
            XElement esx = Inventory();
            if (!m_loggedIn)
                throw Fault("The session is not authenticated.", "NotAuthenticatedFault");
            return esx;
        }

        private static SoapException Fault(string message, string faultName)
        {
            var doc = new XmlDocument();
            XmlNode detail = doc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            detail.AppendChild(doc.CreateElement(faultName, "urn:vim25"));
            return new SoapException(message, SoapException.ServerFaultCode, "", detail);
        }

        private static ManagedObjectReference Ref(string type, string value)
        {
            return new ManagedObjectReference { type = type, Value = value };
        }

        private static ManagedObjectReference RefOf(string type, XElement item)
        {
            if (type == "HostSystem")
                return Ref(type, "ha-host");
            if (type == "PerformanceManager")
                return Ref(type, "ha-perfmgr");
            return Ref(type, (string)item.Attribute("id"));
        }

        // The objects of a type that a search from start reaches: start itself when it is of that type, else (the root
        // folder, walked by the traversal specs) every one of the type, for this single host holds them all.
        private static IEnumerable<XElement> Objects(XElement esx, string type, ManagedObjectReference start)
        {
            IEnumerable<XElement> all;
            if (type == "HostSystem")
                all = esx.Elements("host");
            else if (type == "VirtualMachine")
                all = esx.Elements("vm");
            else if (type == "Datastore")
                all = esx.Elements("datastore");
            else if (type == "PerformanceManager")
                all = new[] { esx };
            else
                all = Enumerable.Empty<XElement>();
            if (start.type == type)
                return all.Where(e => RefOf(type, e).Value == start.Value);
            return start.type == "Folder" ? all : Enumerable.Empty<XElement>();
        }

        // A property's value as the vSphere type of its path; null when the inventory does not set it
        private static object Value(XElement esx, string type, XElement item, string path)
        {
            switch (type + ":" + path)
            {
                case "HostSystem:hardware.systemInfo":
                    return new HostSystemInfo { vendor = (string)item.Attribute("hardware.systemInfo.vendor"), model = (string)item.Attribute("hardware.systemInfo.model") };
                case "HostSystem:summary.runtime.healthSystemRuntime":
                    return Health(item);
                case "HostSystem:datastore":
                    return esx.Elements("datastore").Select(e => RefOf("Datastore", e)).ToArray();
                case "HostSystem:vm":
                    return esx.Elements("vm").Select(e => RefOf("VirtualMachine", e)).ToArray();
                case "VirtualMachine:summary.vm":
                    return RefOf(type, item);
                case "Datastore:summary":
                    return new DatastoreSummary { name = (string)item.Attribute("name"), capacity = (long)item.Attribute("capacity"), freeSpace = (long)item.Attribute("freeSpace") };
                case "PerformanceManager:perfCounter":
                    return esx.Elements("counter").Select(e => new PerfCounterInfo
                    {
                        key = (int)e.Attribute("key"),
                        groupInfo = new ElementDescription { key = (string)e.Attribute("group"), label = (string)e.Attribute("group"), summary = (string)e.Attribute("group") },
                        nameInfo = new ElementDescription { key = (string)e.Attribute("name"), label = (string)e.Attribute("name"), summary = (string)e.Attribute("summary") },
                        unitInfo = new ElementDescription { key = (string)e.Attribute("unit"), label = (string)e.Attribute("unit"), summary = (string)e.Attribute("unit") },
                        rollupType = (PerfSummaryType)Enum.Parse(typeof(PerfSummaryType), (string)e.Attribute("rollup"))
                    }).ToArray();
            }
            XAttribute a = item.Attribute(path);
            if (a == null)
                return null;
            switch (path.Substring(path.LastIndexOf('.') + 1))
            {
                case "memorySize":
                    return (long)a;
                case "numCpuCores":
                case "numCpuPkgs":
                case "numCpuThreads":
                    return XmlConvert.ToInt16(a.Value);
                case "cpuMhz":
                case "numNics":
                case "overallCpuUsage":
                case "overallMemoryUsage":
                case "uptime":
                case "hostMemoryUsage":
                case "overallCpuDemand":
                case "uptimeSeconds":
                    return (int)a;
                case "bootTime":
                case "releaseDate":
                    return (DateTime)a;
                case "consolidationNeeded":
                case "paused":
                case "guestKernelCrashed":
                    return (bool)a;
                case "powerState":
                    if (type == "VirtualMachine")
                        return Enum.Parse(typeof(VirtualMachinePowerState), a.Value);
                    return a.Value;
                default:
                    return a.Value;
            }
        }

        private static HealthSystemRuntime Health(XElement host)
        {
            return new HealthSystemRuntime
            {
                hardwareStatusInfo = new HostHardwareStatusInfo
                {
                    cpuStatusInfo = host.Elements("cpu").Select(e => new HostHardwareElementInfo { name = (string)e.Attribute("name"), status = Status(e) }).ToArray(),
                    memoryStatusInfo = host.Elements("memory").Select(e => new HostHardwareElementInfo { name = (string)e.Attribute("name"), status = Status(e) }).ToArray(),
                    storageStatusInfo = host.Elements("storage").Select(e => new HostStorageElementInfo { name = (string)e.Attribute("name"), status = Status(e) }).ToArray()
                },
                systemHealthInfo = new HostSystemHealthInfo
                {
                    numericSensorInfo = host.Elements("sensor").Select(e => new HostNumericSensorInfo
                    {
                        name = (string)e.Attribute("name"),
                        healthState = Status(e),
                        currentReading = (long)e.Attribute("currentReading"),
                        unitModifier = (int)e.Attribute("unitModifier"),
                        baseUnits = (string)e.Attribute("baseUnits"),
                        rateUnits = (string)e.Attribute("rateUnits"),
                        sensorType = (string)e.Attribute("sensorType")
                    }).ToArray()
                }
            };
        }

        private static ElementDescription Status(XElement e)
        {
            return new ElementDescription { key = (string)e.Attribute("status"), label = (string)e.Attribute("status"), summary = (string)e.Attribute("summary") };
        }
    }
}
