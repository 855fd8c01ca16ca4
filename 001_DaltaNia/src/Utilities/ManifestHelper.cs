/*
 * Reads the app package's installed AppxManifest.xml, parses it as XML and collects the Name
 * attribute of every element in its Capabilities node, then checks that internetClient is in that
 * list. InitAppxmanifestFile loads the file, GetCapabilities picks the node by name, and
 * EnsuareManifestSettings throws when the name is absent.
 */
using System.Collections.Generic;
using System.Linq;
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
            // Returns the children of the Package element, among which GetCapabilities finds its node.
            return xmlDocument.DocumentElement.ChildNodes;
        }
        public static async Task EnsuareManifestSettings()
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
                // The Capabilities node is found by name; any failure in reading or parsing falls
                // into the catch below and yields an empty list.
                var capabilitiesNode = data.Cast<XmlNode>().First(n => n.LocalName == "Capabilities");
                var capabilitiesChild = capabilitiesNode.ChildNodes;
                var capibilitiesInfo = new List<string>();
                // Comments and other non-element nodes among the capabilities are skipped.
                foreach (var capability in capabilitiesChild.OfType<XmlElement>())
                {
                    capibilitiesInfo.Add(capability.GetAttribute("Name"));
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
