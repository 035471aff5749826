using System;
using System.Collections.Generic;

// The model types that VMWareHost fills and the program reads.
namespace VMWareClient
{
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Authenticated,
        Stale
    }

    public class VMwareDatastore
    {
        public string m_host;
        public string m_name;
        public long m_freeSpace;
        public long m_capacity;
    }

    // int constants, not enums: the program compares m_guestState with plain numbers
    public static class VMWareVMStatusConsts
    {
        public static class guestState
        {
            public const int none = 0;
            public const int running = 1;
            public const int shuttingdown = 2;
            public const int resetting = 3;
            public const int standby = 4;
            public const int notrunning = 5;
            public const int unknown = 6;
        }

        public static class virtualMachinePowerState
        {
            public const int poweredOn = 1;
            public const int poweredOff = 2;
            public const int suspended = 3;
        }
    }

    public class VMWareVMStatus
    {
        public string m_name;
        public bool m_bConsolidationNeeded;
        public bool m_bPaused;
        public bool m_bGuestKernelCrashed;
        public int m_guestState;
        public int m_powerState;
        public int m_hostMemoryUsageMB;
        public int m_overallCpuDemandMHz;
        public int m_uptimeSeconds;
        public Vim25Api.ManagedObjectReference m_vmRef;
    }

    public class VMWarePerformanceCounterDef
    {
        public int m_counterID;
        public string m_counterName;
        public string m_unit;
        public string m_description;
    }

    public class VMPerformanceCounterValue
    {
        public Dictionary<DateTime, double> m_values;
        public string m_vmName;
        public string m_counterName;
        public string m_unit;
    }

    public class CPUHealthStatus
    {
        public string m_name;
        public string m_status_key;
        public string m_status_summary;
    }

    public class MemoryHealthStatus
    {
        public string m_name;
        public string m_status_key;
        public string m_status_summary;
    }

    public class StorageHealthStatus
    {
        public string m_name;
        public string m_status_key;
        public string m_status_summary;
    }

    public class NumericSensorStatus
    {
        public string m_base_units;
        public long? m_curr_reading;
        public string m_status_key;
        public string m_name;
        public string m_rate_units;
        public string m_sensor_type;
        public int? m_unit_modifier;
    }
}
