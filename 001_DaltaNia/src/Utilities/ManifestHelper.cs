/*
 * Reads the app package's installed AppxManifest.xml, parses it as XML and collects the Name
 * attribute of every child of one fixed node, then checks that internetClient is in that list.
 * InitAppxmanifestFile loads the file, GetCapabilities picks the node by position, and
 * EnsuareManifestSettings throws when the name is absent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using System;
using System.Xml;

namespace DaltaNia.Utilities
{
    internal class ManifestHelper
    {
        private static string FileName = "AppxManifest.xml";
        private static string InternetCap = "internetClient";
        private static async Task<XmlNodeList> InitAppxmanifestFile()
        {
            var file = await Package.Current.InstalledLocation.GetFileAsync(FileName);
            var appxmanifest = await FileIO.ReadTextAsync(file);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(appxmanifest);
            // Returns the children of the document's second child node, which GetCapabilities then
            // indexes by position.
            return xmlDocument.ChildNodes[1].ChildNodes;
        }
        public static async void EnsuareManifestSettings()
        {
            var capibilities = await GetCapabilities();
            if (!capibilities.Contains(InternetCap))
            {
                throw new Exception("Required capabilities are missing from manifest (Package.appxmanifest): " +
                    "Internet (Client)");
            }
        }
        public static async Task<List<string>> GetCapabilities()
        {
            try
            {
                var data = await InitAppxmanifestFile();
                // The eighth child is read as the capabilities node; any failure in reading,
                // parsing or indexing falls into the catch below and yields an empty list.
                var capabilitiesNode = data[7];
                var capabilitiesChild = capabilitiesNode.ChildNodes;
                var capibilitiesInfo = new List<string>();
                for (int i = 0; i < capabilitiesChild.Count; i++)
                {
                    capibilitiesInfo.Add((capabilitiesChild[i].Attributes["Name"] as XmlAttribute).Value);
                }
                return capibilitiesInfo;
            }
            catch(Exception)
            {
                return new List<string>();
            }
        }
    }
}
