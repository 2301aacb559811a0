namespace Ac.Dock.Api.Model.Apps
{
    /// <summary>
    /// An app as the app store lists it.
    /// </summary>
    public class AppDescription
    {
        public string AppShortName { get; set; }
        public string AppGUID { get; set; }
        public string AppName { get; set; }
        public string InstallerUrl { get; set; }
        public string InstallTempFilePath { get; set; }
        public bool OnlyCommercial { get; set; }
        public AppCommercialType AppCommerceType { get; set; }
    }
}
