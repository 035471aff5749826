/*
 * Runs the helper's AWS commands through the shared host and checks what each one writes to the
 * central server's slots, which the DEXID options name. Every command string is the command name,
 * a '|', then dash options. Aws will not run a command unless AWS_ENDPOINT_URL is set, so
 * credentialed calls go to the local moto endpoint. All tests share one helper through the
 * "PelleRa" collection, so each test uses slot ids of its own to keep results apart. The values
 * test first calls Resources to learn the instance id, because that id changes with each seeding.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Amazon;
using Xunit;

namespace PelleRa.Tests
{
    // the AWS jobs through the program, against moto (seeded by stubs/moto/start_moto.sh, which sets AWS_ENDPOINT_URL)
    [Collection("PelleRa")]
    public class AwsJobTests
    {
        /// <summary>
        /// Key pair passed to every credentialed command; VerifyAcceptsAKeyPair shows that the
        /// endpoint takes it.
        /// </summary>
        private const string Keys = "-USER=AKIDTEST -PASS=secret";
        /// <summary>
        /// Region given by its display name; the values test passes this while others pass
        /// us-east-1, so both forms must resolve.
        /// </summary>
        private const string Virginia = "-REGION=\"US East (N. Virginia)\"";
        /// <summary>
        /// Shared for the whole collection: Host runs commands and returns their exit codes, and
        /// Server holds the slots they write.
        /// </summary>
        private readonly HelperFixture m_fx;

        public AwsJobTests(HelperFixture fx)
        {
            m_fx = fx;
        }

        // without AWS_ENDPOINT_URL the clients would call the real AWS
        private uint Aws(string command)
        {
            // Fails the test before the command starts, so no request is made without the local
            // endpoint.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL")),
                "AWS_ENDPOINT_URL is not set: start moto first (eval \"$(stubs/moto/start_moto.sh)\")");
            // The exit code comes back as uint, and the tests compare it with 0, 1 or 2.
            return m_fx.Host.Run(command);
        }

        // the seeded instance's id (random per seeding) and the Resources map, from AWSGETRESOURCES
        private XElement Resources(string dexID, out string instanceID)
        {
            // Exit 0 is required first: on failure the slot would stay unset and Parse would get
            // no XML.
            Assert.Equal(0u, Aws("AWSGETRESOURCES|" + Keys + " -REGION=us-east-1 -DEXID=" + dexID));
            XElement resources = XElement.Parse(m_fx.Server.GetSlot(dexID));
            // Takes the id from the first "instance/i-…" ARN in the serialized map.
            instanceID = Regex.Match(resources.ToString(), @"instance/(i-[0-9a-f]+)").Groups[1].Value;
            return resources;
        }

        /// <summary>
        /// One line of the values input, with fields split by \x01; as the tests pass them the
        /// fields are dimension name, dimension value, metric, namespace, period, output label,
        /// statistic, then extra dimensions.
        /// </summary>
        private static string Query(params string[] fields)
        {
            return string.Join("\x01", fields);
        }

        [Fact]
        public void VerifyAcceptsAKeyPair()
        {
            // A success leaves the error slot unwritten, so GetSlot returns null.
            Assert.Equal(0u, Aws("AWSVERIFY|" + Keys + " -ERRDEXID=awsverify-err"));
            Assert.Null(m_fx.Server.GetSlot("awsverify-err"));
        }

        [Fact]
        public void RegionsListEveryRegionTheSdkKnows()
        {
            // Listing regions needs no credentials, so this calls Host.Run directly and skips the
            // endpoint guard.
            Assert.Equal(0u, m_fx.Host.Run("AWSGETREGIONS|-DEXID=awsregions"));
            string[] lines = m_fx.Server.GetSlot("awsregions").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Each line is "DisplayName=SystemName", in the SDK's own enumeration order.
            Assert.Equal(RegionEndpoint.EnumerableAllRegions.Select(r => r.DisplayName + "=" + r.SystemName), lines);
            Assert.Contains("US East (N. Virginia)=us-east-1", lines);
        }

        [Fact]
        public void MetricsAreListedByNamespaceThenName()
        {
            Assert.Equal(0u, Aws("AWSGETMETRICS|" + Keys + " -REGION=us-east-1 -ERRDEXID=awsmetrics-err -DEXID=awsmetrics"));
            string[] lines = m_fx.Server.GetSlot("awsmetrics").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first two tab fields are compared here, namespace then name, and the list
            // must come out sorted by both.
            Assert.Equal(new[] { "AWS/EC2\tCPUUtilization", "AWS/EC2\tNetworkIn", "AWS/S3\tBucketSizeBytes",
                "AWS/S3\tNumberOfObjects", "Custom/App\tLatency", "Custom/App\tRequests" },
                lines.Select(l => string.Join("\t", l.Split('\t').Take(2))));
            // Dimensions follow as name and value pairs, each field ending in a tab, so a line
            // ends with a trailing tab.
            Assert.Contains("Custom/App\tLatency\tService\tweb\tHost\tweb-1\t", lines);
            // The EC2 line carries the seeded instance id, which changes with each seeding, so it
            // is matched by pattern.
            Assert.Matches("^AWS/EC2\tCPUUtilization\tInstanceId\ti-[0-9a-f]+\t$", lines[0]);
        }

        [Fact]
        public void AnUnknownRegionAnswers2AndTouchesNoSlot()
        {
            // Exit 2 for a region the SDK cannot resolve.
            Assert.Equal(2u, Aws("AWSGETMETRICS|" + Keys + " -REGION=\"Nowhere Land\" -ERRDEXID=awsbad-err -DEXID=awsbad"));
            // No request to the central server mentions either slot id, so neither the data slot
            // nor the error slot was written.
            Assert.DoesNotContain(m_fx.Server.Requests(), r => r.Body.Contains("awsbad"));
        }

        [Fact]
        public void AnEndpointThatDoesNotAnswerCountsAsBadCredentials()
        {
            // Saved so the finally block can restore it, since the other tests share the process
            // environment.
            string moto = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
            // Nothing listens on a free port, so every call fails to connect, and the helper
            // reports 1 as it would for rejected keys.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", "http://127.0.0.1:" + PAHost.CentralServer.FreePort());
            try
            {
                Assert.Equal(1u, Aws("AWSGETMETRICS|" + Keys + " -REGION=eu-west-1 -ERRDEXID=awsdead-err -DEXID=awsdead"));
                Assert.Equal(1u, Aws("AWSGETRESOURCES|" + Keys + " -REGION=eu-west-1 -DEXID=awsdead"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", moto);
            }
            // Checked after the restore: neither failing command wrote a slot.
            Assert.DoesNotContain(m_fx.Server.Requests(), r => r.Body.Contains("awsdead"));
        }

        [Fact]
        public void ValuesGiveTheLatestDatapointPerQuery()
        {
            string instanceID;
            // Only the instance id is needed; the map itself is dropped.
            Resources("awsvalues-res", out instanceID);
            // 60-minute periods: the seeded datapoints stay in the latest one however long the run takes
            m_fx.Server.SetSlot("awsvalues-in", string.Join("\n",
                Query("InstanceId", instanceID, "CPUUtilization", "AWS/EC2", "60", "cpu", "Maximum", ""),
                Query("Service", "web", "Latency", "Custom/App", "60", "lat", "Maximum", "DIM:Host=web-1"),
                Query("InstanceId", "i-00000000", "CPUUtilization", "AWS/EC2", "60", "none", "Maximum", "")));
            Assert.Equal(0u, Aws("AWSGETMETRICSVALUES|" + Keys + " " + Virginia +
                " -ERRDEXID=awsvalues-err -INDEXID=awsvalues-in -OUTDEXID=awsvalues-out"));
            // One "label=value" line for each query, in input order; the query for an instance
            // with no datapoints gives -0.
            Assert.Equal("cpu=35.5\nlat=95\nnone=-0\n", m_fx.Server.GetSlot("awsvalues-out"));
        }

        [Fact]
        public void AValuesQueryWithFewerThan8FieldsIsSkipped()
        {
            // The first line has seven fields, with no trailing dimensions field; the second line
            // ends with an empty eighth field.
            m_fx.Server.SetSlot("awsshort-in",
                Query("Service", "web", "Requests", "Custom/App", "60", "short", "Sum") + "\n" +
                Query("Service", "web", "Requests", "Custom/App", "60", "req", "Sum", ""));
            Assert.Equal(0u, Aws("AWSGETMETRICSVALUES|" + Keys + " -REGION=us-east-1" +
                " -ERRDEXID=awsshort-err -INDEXID=awsshort-in -OUTDEXID=awsshort-out"));
            // Only the eight-field query answers, so the output holds a single line.
            Assert.Equal("req=21\n", m_fx.Server.GetSlot("awsshort-out"));
        }

        [Fact]
        public void ResourcesMapEachSeededArnToItsParts()
        {
            string instanceID;
            XElement resources = Resources("awsresources", out instanceID);
            Assert.Equal("Resources", resources.Name.LocalName);
            // Each <e> maps an ARN in its k attribute to its parts; the S3 ARN leaves region,
            // account and resource type empty and uses the bucket name as ResourceId.
            Assert.Equal(new[]
                {
                    "arn:aws:ec2:us-east-1:123456789012:instance/" + instanceID + " => Partition=aws;Service=ec2;" +
                        "Region=us-east-1;Account=123456789012;ResourceType=instance;ResourceId=" + instanceID,
                    "arn:aws:s3:::pellera-reports => Partition=aws;Service=s3;Region=;Account=;ResourceType=;ResourceId=pellera-reports",
                },
                resources.Elements("e").Select(e => (string)e.Attribute("k") + " => " + e.Value).OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
