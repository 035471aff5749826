// Stand-in for System.Management (WMI) and for the WMI service of the Windows machine it talks to. Only the
// members GARTAZO.GetWMI calls. The machine is a repository file per computer, `<computer>.xml` (name matched
// without regard to case), in the folder named by the environment variable WMI_STANDIN_DIR (read at Connect):
//
//   <computer user="LAB\monitor" password="secret">        user/password optional: without them any login works
//     <namespace name="root\cimv2">
//       <class name="Win32_Process">                        the class's properties: all names its instances use
//         <instance>
//           <p name="Name">svchost.exe</p>                  values are text
//           <method name="GetOwner" in="0" return="0">      InvokeMethod writes the <out> values into the
//             <out>SYSTEM</out><out>NT AUTHORITY</out>      argument array in order, after `in` in-parameters
//           </method>
//         </instance>
//       </class>
//     </namespace>
//   </computer>
//
// Connect fails as WMI does: no file for the computer = "The RPC server is unavailable" (COMException
// 0x800706BA); a user/password other than the file's = "Access is denied" (UnauthorizedAccessException); an
// unknown namespace = ManagementException "Invalid namespace". WQL: SELECT * | p1, p2 FROM Class
// [WHERE p = 'v' [AND q = 'w' ...]] (values quoted or bare, compared without regard to case). A property the
// class lacks: "Not found" from GetPropertyValue, "Invalid query" in a query; an unknown class: "Not found"
// from ManagementClass.Get, "Invalid class" from a query.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        PacketPrivacy = 6
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message, uint status)
            : base(message)
        {
            HResult = unchecked((int)status);
        }

        internal static ManagementException NotFound()
        {
            return new ManagementException("Not found", 0x80041002);
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementScope
    {
        private readonly ManagementPath m_path;
        private readonly ConnectionOptions m_options;
        private XmlElement m_namespace;

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            m_path = path;
            m_options = options ?? new ConnectionOptions();
        }

        public void Connect()
        {
            // \\computer\root\cimv2
            string[] parts = m_path.Path.TrimStart('\\').Split(new char[] { '\\' }, 2);
            string dir = Environment.GetEnvironmentVariable("WMI_STANDIN_DIR");
            string file = null;
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                file = Directory.GetFiles(dir, "*.xml").FirstOrDefault(f => string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), parts[0], StringComparison.OrdinalIgnoreCase));
            }
            if (file == null)
            {
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement computer = doc.DocumentElement;
            if (computer.HasAttribute("user") &&
                (!string.Equals(m_options.Username, computer.GetAttribute("user"), StringComparison.OrdinalIgnoreCase) || m_options.Password != computer.GetAttribute("password")))
            {
                throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            }

            string ns = parts.Length > 1 ? parts[1] : "root\\cimv2";
            m_namespace = Children(computer, "namespace").FirstOrDefault(e => string.Equals(e.GetAttribute("name"), ns, StringComparison.OrdinalIgnoreCase));
            if (m_namespace == null)
            {
                throw new ManagementException("Invalid namespace", 0x8004100E);
            }
        }

        // the class element, or null when the namespace has no such class
        internal XmlElement FindClass(string name)
        {
            if (m_namespace == null)
            {
                Connect();
            }
            return Children(m_namespace, "class").FirstOrDefault(e => string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static IEnumerable<XmlElement> Children(XmlElement parent, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(e => e.Name == name);
        }
    }

    public class ManagementObject
    {
        private readonly XmlElement m_instance;
        private readonly ICollection<string> m_properties;   // what the object has: its class's, or a query's selection

        internal ManagementObject(XmlElement instance, ICollection<string> properties)
        {
            m_instance = instance;
            m_properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            if (!m_properties.Contains(propertyName))
            {
                throw ManagementException.NotFound();
            }
            XmlElement p = Property(m_instance, propertyName);
            return p == null ? null : p.InnerText;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            XmlElement method = ManagementScope.Children(m_instance, "method").FirstOrDefault(e => string.Equals(e.GetAttribute("name"), methodName, StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                throw ManagementException.NotFound();
            }
            int slot = method.HasAttribute("in") ? int.Parse(method.GetAttribute("in")) : 0;
            foreach (XmlElement outValue in ManagementScope.Children(method, "out"))
            {
                if (args != null && slot < args.Length)
                {
                    args[slot] = outValue.InnerText;
                }
                slot++;
            }
            return method.HasAttribute("return") ? method.GetAttribute("return") : null;
        }

        internal static XmlElement Property(XmlElement instance, string name)
        {
            return ManagementScope.Children(instance, "p").FirstOrDefault(e => string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        // the names of all properties the class's instances carry
        internal static HashSet<string> ClassProperties(XmlElement cls)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement instance in ManagementScope.Children(cls, "instance"))
            {
                names.UnionWith(ManagementScope.Children(instance, "p").Select(e => e.GetAttribute("name")));
            }
            return names;
        }
    }

    public class ManagementClass
    {
        private readonly ManagementScope m_scope;
        private readonly ManagementPath m_path;
        private XmlElement m_class;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            m_scope = scope;
            m_path = path;
        }

        public void Get()
        {
            m_class = m_scope.FindClass(m_path.Path);
            if (m_class == null)
            {
                throw ManagementException.NotFound();
            }
        }

        public ManagementObjectCollection GetInstances()
        {
            if (m_class == null)
            {
                Get();
            }
            HashSet<string> properties = ManagementObject.ClassProperties(m_class);
            return new ManagementObjectCollection(ManagementScope.Children(m_class, "instance").Select(i => new ManagementObject(i, properties)));
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private const string Condition = @"(?<p>\w+)\s*=\s*(?:'(?<v>[^']*)'|""(?<v>[^""]*)""|(?<v>[^\s'""]+))";
        private static readonly Regex s_wql = new Regex(@"^\s*SELECT\s+(?:(?<all>\*)|(?<sel>\w+)(?:\s*,\s*(?<sel>\w+))*)\s+FROM\s+(?<cls>\w+)" +
            @"(?:\s+WHERE\s+" + Condition + @"(?:\s+AND\s+" + Condition + @")*)?\s*$", RegexOptions.IgnoreCase);

        private readonly ManagementScope m_scope;
        private readonly SelectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match m = s_wql.Match(m_query.QueryString ?? "");
            if (!m.Success)
            {
                throw new ManagementException("Invalid query", 0x80041017);
            }
            XmlElement cls = m_scope.FindClass(m.Groups["cls"].Value);
            if (cls == null)
            {
                throw new ManagementException("Invalid class", 0x80041010);
            }

            HashSet<string> properties = ManagementObject.ClassProperties(cls);
            List<string> selected = m.Groups["sel"].Captures.Cast<Capture>().Select(c => c.Value).ToList();
            List<string> conditions = m.Groups["p"].Captures.Cast<Capture>().Select(c => c.Value).ToList();
            if (!selected.Concat(conditions).All(properties.Contains))
            {
                throw new ManagementException("Invalid query", 0x80041017);
            }
            ICollection<string> visible = m.Groups["all"].Success ? (ICollection<string>)properties : new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);

            List<ManagementObject> found = new List<ManagementObject>();
            foreach (XmlElement instance in ManagementScope.Children(cls, "instance"))
            {
                bool match = true;
                for (int i = 0; i < conditions.Count; i++)
                {
                    XmlElement p = ManagementObject.Property(instance, conditions[i]);
                    match &= p != null && string.Equals(p.InnerText, m.Groups["v"].Captures[i].Value, StringComparison.OrdinalIgnoreCase);
                }
                if (match)
                {
                    found.Add(new ManagementObject(instance, visible));
                }
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            m_objects = objects.ToList();
        }

        public int Count
        {
            get { return m_objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }
}
