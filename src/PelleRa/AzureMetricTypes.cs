/*
 * Declares two plain data holders for Azure metric requests and definitions; every string field
 * starts empty rather than null.
 */
using System.Collections.Generic;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager.Resources.Models;
using CommandLine.Utility;
using ReqRespDNClient;

namespace PelleRa
{
    class AzureMetricValReq
    {
        public string counter = "";
        public string smallestTimeVal = "";
        public string dimension = "";
    }
    class AzureMetricDef
    {
        public string name = "";
        public string alias = "";
        public string unit = "";
        public string description = "";
        public string smallestTimeVal = "";
        /// <summary>
        /// Starts as an empty map from each string key to its own list of strings, so it is never
        /// null.
        /// </summary>
        public Dictionary<string, List<string>> dimensions = new Dictionary<string, List<string>>();
    }

}
