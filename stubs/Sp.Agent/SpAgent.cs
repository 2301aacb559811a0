// Stand-in for the Software Potential licensing agent (Sp.Agent), compiled into MsiAppInstaller
// beside SpProduct.cs and Identifiers.cs. It keeps the licence server's address that the installer
// sets; it contacts no licence server and checks no licence.
using System;
using System.IO;
using Sp.Agent.Distributor;
using Sp.Agent.Permutation205Cf;
using Sp.Agent.Runtime;

namespace Sp.Agent
{
    static class SpAgent
    {
        public static ProductContext Product { get; } = new ProductContext();

        public static DistributorConfiguration Configuration { get; } = new DistributorConfiguration();
    }
}

namespace Sp.Agent.Runtime
{
    class ProductContext
    {
        /// <summary>
        /// The product's folder for the named configuration.
        /// </summary>
        public string GetConfigurationFolder(string name)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                SpProduct.Vendor,
                $"{SpProduct.Name} {SpProduct.Version} {Identifiers.ShortCode}",
                name);
        }
    }
}

namespace Sp.Agent.Distributor
{
    class DistributorConfiguration
    {
        private static string FilePath => Path.Combine(
            SpAgent.Product.GetConfigurationFolder("Sp.Agent.Distributor.Configuration"), "DistributorBaseUri");

        /// <summary>
        /// The licence distributor's address, kept so that a later run reads it back; null where none is set.
        /// </summary>
        public Uri DistributorBaseUri
        {
            get { return File.Exists(FilePath) ? new Uri(File.ReadAllText(FilePath)) : null; }
            set
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, value.ToString());
            }
        }
    }
}
