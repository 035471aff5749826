// Stands in for the AWSSDK.ResourceGroupsTaggingAPI package (not served): AmazonResourceGroupsTaggingAPIClient with
// GetResources and the model classes it uses, calling the tagging service's JSON API over HTTP.
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Amazon.ResourceGroupsTaggingAPI.Model;
using Amazon.Runtime;
using AWSClients;

namespace Amazon.ResourceGroupsTaggingAPI
{
    public class AmazonResourceGroupsTaggingAPIClient : System.IDisposable
    {
        private readonly AwsHttp http;

        public AmazonResourceGroupsTaggingAPIClient(AWSCredentials credentials, RegionEndpoint region)
        {
            http = new AwsHttp(credentials, region, "tagging");
        }

        // each call makes its own request: nothing is held between calls
        public void Dispose()
        {
        }

        public GetResourcesResponse GetResources(GetResourcesRequest request)
        {
            // Only the pagination token and page size go into the body; the SDK's request also
            // carries tag filters and resource-type filters, which this stub has no way to send.
            Dictionary<string, object> body = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(request.PaginationToken))
            {
                body["PaginationToken"] = request.PaginationToken;
            }
            if (request.IsSetResourcesPerPage)
            {
                body["ResourcesPerPage"] = request.ResourcesPerPage;
            }
            JavaScriptSerializer json = new JavaScriptSerializer();
            string answer = http.Post(request, "application/x-amz-json-1.1",
                "ResourceGroupsTaggingAPI_20170126.GetResources", json.Serialize(body));

            Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(answer);
            GetResourcesResponse response = new GetResourcesResponse();
            object value;
            if (result.TryGetValue("PaginationToken", out value) && value != null)
            {
                response.PaginationToken = value.ToString();
            }
            if (result.TryGetValue("ResourceTagMappingList", out value) && value is IEnumerable)
            {
                foreach (object item in (IEnumerable)value)
                {
                    Dictionary<string, object> mapping = item as Dictionary<string, object>;
                    object arn;
                    if (mapping != null && mapping.TryGetValue("ResourceARN", out arn))
                    {
                        // Only the ARN is kept, while the SDK's mapping also gives each resource's
                        // tags.
                        response.ResourceTagMappingList.Add(new ResourceTagMapping { ResourceARN = (string)arn });
                    }
                }
            }
            return response;
        }
    }
}

namespace Amazon.ResourceGroupsTaggingAPI.Model
{
    public class GetResourcesRequest : AmazonWebServiceRequest
    {
        private int? resourcesPerPage;

        public string PaginationToken { get; set; }
        public int ResourcesPerPage { get { return resourcesPerPage.GetValueOrDefault(); } set { resourcesPerPage = value; } }
        internal bool IsSetResourcesPerPage { get { return resourcesPerPage.HasValue; } }
    }

    public class GetResourcesResponse
    {
        public List<ResourceTagMapping> ResourceTagMappingList { get; set; } = new List<ResourceTagMapping>();
        public string PaginationToken { get; set; }
    }

    public class ResourceTagMapping
    {
        public string ResourceARN { get; set; }
    }
}
