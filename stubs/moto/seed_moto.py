#!/usr/bin/env python3
# Seeds moto's server (the AWS stand-in) through plain HTTP calls to its AWS APIs: CloudWatch metrics in two
# namespaces with dimensions and datapoints from the last ten minutes, and tagged resources (an EC2 instance and an
# S3 bucket) for the Resource Groups Tagging API. moto accepts any key pair and signature.
# Seeding calls send an Authorization header that only names the service and region.
# Usage: seed_moto.py ENDPOINT [REGION]   (REGION defaults to us-east-1)
import sys
import urllib.parse
import urllib.request
from datetime import datetime, timedelta, timezone

endpoint = sys.argv[1].rstrip("/")
region = sys.argv[2] if len(sys.argv) > 2 else "us-east-1"


def call(service, method="POST", path="/", form=None, body=None):
    auth = ("AWS4-HMAC-SHA256 Credential=testing/20260101/%s/%s/aws4_request, SignedHeaders=host, Signature=0"
            % (region, service))
    headers = {"Authorization": auth}
    if form is not None:
        body = urllib.parse.urlencode(form).encode()
        headers["Content-Type"] = "application/x-www-form-urlencoded; charset=utf-8"
    elif body is not None:
        headers["Content-Type"] = "application/xml"
    req = urllib.request.Request(endpoint + path, data=body, method=method, headers=headers)
    with urllib.request.urlopen(req) as resp:
        return resp.read().decode()


# Tagged resources.
answer = call("ec2", form={
    "Action": "RunInstances", "Version": "2016-11-15", "ImageId": "ami-12c6146b", "InstanceType": "t2.micro",
    "MinCount": "1", "MaxCount": "1", "TagSpecification.1.ResourceType": "instance",
    "TagSpecification.1.Tag.1.Key": "Name", "TagSpecification.1.Tag.1.Value": "web-1",
    "TagSpecification.1.Tag.2.Key": "Env", "TagSpecification.1.Tag.2.Value": "test"})
instance = answer.split("<instanceId>", 1)[1].split("</instanceId>", 1)[0]
bucket = "pellera-reports"
location = ("" if region == "us-east-1" else
            "<CreateBucketConfiguration><LocationConstraint>%s</LocationConstraint></CreateBucketConfiguration>" % region)
call("s3", "PUT", "/" + bucket, body=location.encode())
call("s3", "PUT", "/" + bucket + "?tagging", body=(
    "<Tagging><TagSet><Tag><Key>Env</Key><Value>test</Value></Tag>"
    "<Tag><Key>Owner</Key><Value>ops</Value></Tag></TagSet></Tagging>").encode())

# Metrics: (namespace, name, dimensions, values oldest first: the last is from 1 minute ago, those before it from 5
# and 10). moto lists a metric with two or more dimensions once per datapoint, so that one has a single datapoint.
metrics = [
    ("AWS/EC2", "CPUUtilization", [("InstanceId", instance)], [10.0, 20.0, 35.5]),
    ("AWS/EC2", "NetworkIn", [("InstanceId", instance)], [1000.0, 2000.0, 1500.0]),
    ("Custom/App", "Latency", [("Service", "web"), ("Host", "web-1")], [95.0]),
    ("Custom/App", "Requests", [("Service", "web")], [5.0, 7.0, 9.0]),
]
now = datetime.now(timezone.utc)
for namespace, name, dims, values in metrics:
    form = {"Action": "PutMetricData", "Version": "2010-08-01", "Namespace": namespace}
    for i, (value, minutes) in enumerate(zip(values, (10, 5, 1)[-len(values):]), 1):
        m = "MetricData.member.%d." % i
        form[m + "MetricName"] = name
        form[m + "Value"] = repr(value)
        form[m + "Timestamp"] = (now - timedelta(minutes=minutes)).strftime("%Y-%m-%dT%H:%M:%SZ")
        for j, (key, val) in enumerate(dims, 1):
            form[m + "Dimensions.member.%d.Name" % j] = key
            form[m + "Dimensions.member.%d.Value" % j] = val
    call("monitoring", form=form)

print("seeded %s: instance %s, bucket %s, %d metrics" % (region, instance, bucket, len(metrics)), file=sys.stderr)
