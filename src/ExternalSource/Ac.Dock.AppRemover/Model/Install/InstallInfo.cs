using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Ac.Dock.AppRemover.Model.Install
{
    /// <summary>
    /// The record, kept in the app's folder, of what an install added, so that the app remover can take it away.
    /// </summary>
    public class InstallInfo
    {
        private const string FileName = "InstallInfo.xml";
        private const string RegistryFileName = "RegistryInstallInfo.xml";

        public List<string> UsedRootRegistryKeys { get; set; } = new List<string>();

        public List<string> AddedRegistryKeys { get; set; } = new List<string>();

        /// <summary>
        /// The record kept in appFolder (the registry record where registry is true); null where there is none yet.
        /// location is the record's path in either case.
        /// </summary>
        public static InstallInfo Load(string appFolder, bool registry, out string location)
        {
            location = Path.Combine(appFolder, registry ? RegistryFileName : FileName);
            if (!File.Exists(location))
                return null;
            using (var stream = File.OpenRead(location))
            {
                return (InstallInfo)new XmlSerializer(typeof(InstallInfo)).Deserialize(stream);
            }
        }

        public void Save(string location)
        {
            using (var stream = File.Create(location))
            {
                new XmlSerializer(typeof(InstallInfo)).Serialize(stream, this);
            }
        }
    }
}
