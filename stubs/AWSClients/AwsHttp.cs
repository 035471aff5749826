// Stands in for the AWS SDK's request pipeline under the CloudWatch and Resource Groups Tagging clients (their
// packages are not served): finds the endpoint (AWS_ENDPOINT_URL when set, else the region's public one), signs the
// call with AWSSDK.Core's SigV4 signer, posts it, and throws an error answer or a failed connection as
// AmazonServiceException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;

namespace AWSClients
{
    internal class AwsHttp
    {
        private readonly AWSCredentials credentials;
        private readonly RegionEndpoint region;
        private readonly string serviceName;

        // serviceName is both the endpoint's host prefix and the signing name ("monitoring", "tagging").
        public AwsHttp(AWSCredentials credentials, RegionEndpoint region, string serviceName)
        {
            this.credentials = credentials;
            this.region = region;
            this.serviceName = serviceName;
        }

        private Uri Endpoint()
        {
            string url = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
            if (string.IsNullOrEmpty(url))
            {
                url = string.Format("https://{0}.{1}.{2}", serviceName, region.SystemName, region.PartitionDnsSuffix);
            }
            return new Uri(url);
        }

        // Posts body to the endpoint's root and returns the answer's text.
        public string Post(AmazonWebServiceRequest request, string contentType, string target, string body)
        {
            Uri endpoint = Endpoint();
            DefaultRequest signed = new DefaultRequest(request, serviceName);
            signed.HttpMethod = "POST";
            signed.Endpoint = endpoint;
            signed.ResourcePath = "/";
            signed.Content = Encoding.UTF8.GetBytes(body);
            signed.AuthenticationRegion = region.SystemName;
            signed.Headers["Content-Type"] = contentType;
            if (target != null)
            {
                signed.Headers["X-Amz-Target"] = target;
            }
            new AWS4Signer().Sign(signed, new SigningConfig(serviceName, region), null, credentials.GetCredentials());

            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(new Uri(endpoint, "/"));
            http.Method = "POST";
            foreach (KeyValuePair<string, string> header in signed.Headers)
            {
                switch (header.Key.ToLowerInvariant())
                {
                    case "host": http.Host = header.Value; break;
                    case "content-type": http.ContentType = header.Value; break;
                    case "content-length": break;
                    case "user-agent": http.UserAgent = header.Value; break;
                    default: http.Headers[header.Key] = header.Value; break;
                }
            }
            http.ContentLength = signed.Content.Length;
            try
            {
                using (Stream s = http.GetRequestStream())
                {
                    s.Write(signed.Content, 0, signed.Content.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse())
                {
                    return ReadBody(resp);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                using (HttpWebResponse resp = (HttpWebResponse)ex.Response)
                {
                    throw ServiceError(ReadBody(resp), resp.StatusCode, ex);
                }
            }
            catch (WebException ex)
            {
                // no answer (connection refused, name not found, time-out): a service error, as the SDK's clients raise it
                throw new AmazonServiceException(ex.Message, ex);
            }
        }

        private static string ReadBody(HttpWebResponse resp)
        {
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        // Takes the service's code and message from an XML (query API) or JSON error answer.
        private static AmazonServiceException ServiceError(string body, HttpStatusCode status, Exception inner)
        {
            string code = null;
            string message = body;
            string requestId = null;
            string text = body.Trim();
            try
            {
                if (text.StartsWith("<"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(text);
                    code = FirstText(doc, "Code");
                    message = FirstText(doc, "Message") ?? message;
                    requestId = FirstText(doc, "RequestId");
                }
                else if (text.StartsWith("{"))
                {
                    Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                    object value;
                    if (json.TryGetValue("__type", out value) && value != null)
                    {
                        code = value.ToString().Substring(value.ToString().LastIndexOf('#') + 1);
                    }
                    if ((json.TryGetValue("message", out value) || json.TryGetValue("Message", out value)) && value != null)
                    {
                        message = value.ToString();
                    }
                }
            }
            catch (Exception)
            {
                // Not the expected format: the raw answer is the message.
            }
            ErrorType type = (int)status >= 500 ? ErrorType.Receiver : ErrorType.Sender;
            return new AmazonServiceException(message, inner, type, code, requestId, status);
        }

        private static string FirstText(XmlDocument doc, string localName)
        {
            foreach (XmlNode node in doc.SelectNodes("//*[local-name()='" + localName + "']"))
            {
                return node.InnerText;
            }
            return null;
        }

        // Only what the SigV4 signer reads from a client's configuration.
        private class SigningConfig : ClientConfig
        {
            public SigningConfig(string serviceName, RegionEndpoint region)
            {
                AuthenticationServiceName = serviceName;
                AuthenticationRegion = region.SystemName;
            }

            public override string RegionEndpointServiceName { get { return AuthenticationServiceName; } }
            public override string ServiceVersion { get { return ""; } }
            public override string UserAgent { get { return "AWSClients"; } }
        }
    }
}
