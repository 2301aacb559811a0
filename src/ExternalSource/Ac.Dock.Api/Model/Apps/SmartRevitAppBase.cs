/*
 * A plain data holder for one Revit app, made of settable string, enum and flag properties with no
 * logic, so any rules on their values are kept by the code that fills or reads them.
 */
namespace Ac.Dock.Api.Model.Apps
{
    /// <summary>
    /// A Revit app as the Dock registers and shows it.
    /// </summary>
    public class SmartRevitAppBase
    {
        public string AppGUID { get; set; }
        public string AppConfigLocation { get; set; }
        public string AppName { get; set; }
        public string Status { get; set; }
        public string RevitRibbon { get; set; }
        public string Version { get; set; }
        public string RevitVersion { get; set; }
        public string AssemblyLocation { get; set; }
        public string ClassName { get; set; }
        public string IconLocation { get; set; }
        public string AssemblyName { get; set; }
        public string HelpUrl { get; set; }
        public string Description { get; set; }
        public AppCommercialType AppCommerceType { get; set; }
        public ToolGroup ToolGroup { get; set; }
        /// <summary>
        /// The two visibility flags are separate; nothing here ties one to the other or to
        /// ToolGroup.
        /// </summary>
        public bool IsVisibleInAppWindow { get; set; }
        public bool IsVisibleInRevitRibbon { get; set; }
    }
}
