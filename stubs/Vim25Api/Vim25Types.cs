// Stands in for the data classes of VMware's vSphere Web Services SDK proxy (Vim25Api): only the classes and
// fields that VMWareClient.VMWareHost uses, with vSphere's names. Filled by the stand-in VimService (VimService.cs).
using System;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class SelectionSpec
    {
        public string name;
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public class PropertySpec
    {
        public string type;
        public bool all;
        public string[] pathSet;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public class PropertyFilterSpec
    {
        public PropertySpec[] propSet;
        public ObjectSpec[] objectSet;
    }

    public class DynamicProperty
    {
        public string name;
        public object val;
    }

    public class ObjectContent
    {
        public ManagedObjectReference obj;
        public DynamicProperty[] propSet;
    }

    /// <summary>
    /// Empty here, so no maxObjects can be set; in vSphere that field bounds how many objects a
    /// single RetrievePropertiesEx answer holds.
    /// </summary>
    public class RetrieveOptions
    {
    }

    public class RetrieveResult
    {
        public ObjectContent[] objects;
    }

    public class DatastoreSummary
    {
        public string name;
        public long capacity;
        public long freeSpace;
    }

    public class HostSystemInfo
    {
        public string vendor;
        public string model;
    }

    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended
    }

    public enum PerfSummaryType
    {
        average,
        maximum,
        minimum,
        latest,
        summation,
        none
    }

    public class Description
    {
        public string label;
        public string summary;
    }

    public class ElementDescription : Description
    {
        public string key;
    }

    public class PerfCounterInfo
    {
        public int key;
        public ElementDescription nameInfo;
        public ElementDescription groupInfo;
        public ElementDescription unitInfo;
        public PerfSummaryType rollupType;
    }

    public class PerfMetricId
    {
        public int counterId;
        public string instance;
    }

    public class PerfQuerySpec
    {
        public ManagedObjectReference entity;
        public int maxSample;
        public bool maxSampleSpecified;
        public PerfMetricId[] metricId;
        public int intervalId;
        public string format;
    }

    public class PerfEntityMetricBase
    {
        public ManagedObjectReference entity;
    }

    public class PerfSampleInfo
    {
        public DateTime timestamp;
        public int interval;
    }

    public class PerfMetricSeries
    {
        public PerfMetricId id;
    }

    public class PerfMetricIntSeries : PerfMetricSeries
    {
        public long[] value;
    }

    public class PerfEntityMetric : PerfEntityMetricBase
    {
        public PerfSampleInfo[] sampleInfo;
        public PerfMetricSeries[] value;
    }

    public class AboutInfo
    {
        public string name;
        public string version;
        public string build;
        public string apiVersion;
    }

    public class ServiceContent
    {
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference sessionManager;
        public ManagedObjectReference perfManager;
        public AboutInfo about;
    }

    /// <summary>
    /// Empty, unlike vSphere's UserSession, which carries the session key, user name and login
    /// time.
    /// </summary>
    public class UserSession
    {
    }

    public class HostNumericSensorInfo
    {
        public string name;
        public ElementDescription healthState;
        public long currentReading;
        public int unitModifier;
        public string baseUnits;
        public string rateUnits;
        public string sensorType;
    }

    public class HostSystemHealthInfo
    {
        public HostNumericSensorInfo[] numericSensorInfo;
    }

    public class HostHardwareElementInfo
    {
        public string name;
        public ElementDescription status;
    }

    public class HostStorageElementInfo : HostHardwareElementInfo
    {
    }

    public class HostHardwareStatusInfo
    {
        public HostHardwareElementInfo[] memoryStatusInfo;
        public HostHardwareElementInfo[] cpuStatusInfo;
        public HostStorageElementInfo[] storageStatusInfo;
    }

    public class HealthSystemRuntime
    {
        public HostSystemHealthInfo systemHealthInfo;
        public HostHardwareStatusInfo hardwareStatusInfo;
    }
}
