/*
 * Splits an ARN string into its fields. Parse fills an AwsArnInfo whose fields start as empty
 * strings, and ToString renders them as semicolon-separated name=value pairs.
 */
namespace PelleRa
{
    /// <summary>
    /// The parts of an ARN: arn:partition:service:region:account:resource, where the resource is
    /// type/id, type:id or only an id.
    /// </summary>
    internal class AwsArnInfo
    {
        public string Partition = "";
        public string Service = "";
        public string Region = "";
        public string Account = "";
        public string ResourceType = "";
        public string ResourceId = "";

        public override string ToString()
        {
            return string.Format("Partition={0};Service={1};Region={2};Account={3};ResourceType={4};ResourceId={5}",
                Partition, Service, Region, Account, ResourceType, ResourceId);
        }
    }

    internal static class AwsArnParser
    {
        public static AwsArnInfo Parse(string arn)
        {
            // A limit of six keeps any colons in the resource part together. For example
            // "arn:aws:ec2:us-east-1:111:instance/i-1" yields parts[5] = "instance/i-1".
            string[] parts = arn.Split(new char[] { ':' }, 6);
            AwsArnInfo info = new AwsArnInfo();
            // Malformed input is not rejected. The whole string becomes ResourceId and the other
            // fields stay empty.
            if (parts.Length < 6 || parts[0] != "arn")
            {
                info.ResourceId = arn;
                return info;
            }

            info.Partition = parts[1];
            info.Service = parts[2];
            info.Region = parts[3];
            info.Account = parts[4];

            string resource = parts[5];
            // The first '/' or ':' divides type from id, so "role/a/b" gives type "role" and id
            // "a/b". With neither, the whole resource is the id.
            int sep = resource.IndexOfAny(new char[] { '/', ':' });
            if (sep < 0)
                info.ResourceId = resource;
            else
            {
                info.ResourceType = resource.Substring(0, sep);
                info.ResourceId = resource.Substring(sep + 1);
            }
            return info;
        }
    }
}
