namespace MsiAppInstaller.Models
{
    /// <summary>
    /// An app named in the installation configuration file.
    /// </summary>
    public class App
    {
        public string Name { get; set; }
        public string File { get; set; }
        public string FinalLocation { get; set; }
        public string Url { get; set; }
        public bool IncludeInFavoriteToolsTab { get; set; }
        public bool IncludeInRibbonMenu { get; set; }
    }
}
