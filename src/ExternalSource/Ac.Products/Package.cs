using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ac.Products
{
    /// <summary>
    /// The package file that ships beside an app's main DLL: the package's parameters and its components.
    /// </summary>
    public class Package
    {
        public const string FileName = "Package.xml";

        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        public ComponentCollection Components { get; set; } = new ComponentCollection();

        [XmlIgnore]
        public string LoadedFromFile { get; set; }
    }

    public class ComponentCollection : List<Component>
    {
        /// <summary>
        /// The component of that id; null where there is none.
        /// </summary>
        public Component GetComponent(string id)
        {
            return Find(x => x.Id == id);
        }
    }

    public class Component
    {
        [XmlAttribute]
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public ComponentDefinition Definition { get; set; } = new ComponentDefinition();

        public int VersionMinor { get; set; }

        public int VersionBuild { get; set; }

        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
    }

    public class ComponentDefinition
    {
        /// <summary>
        /// The Revit version's last two digits: 17 for Revit 2017.
        /// </summary>
        [XmlAttribute]
        public int VersionMajor { get; set; }
    }

    public class Parameter
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }
}
