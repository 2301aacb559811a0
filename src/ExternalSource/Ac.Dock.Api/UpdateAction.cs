namespace MsiAppInstaller
{
    /// <summary>
    /// Specifies actions that can be performed in respect of Dock application updates.
    /// </summary>
    public enum UpdateAction
    {

        /// <summary>
        /// Allow checking for updates.
        /// </summary>
        [Localized("globalCaptionAllowUpdate", "Check for updates but let me choose whether to download and install them")]
        Allow,

        /// <summary>
        /// Disallow checking for updates.
        /// </summary>
        [Localized("globalCaptionDisallowUpdate", "Never check for updates")]
        Disallow,

        /// <summary>
        /// Attempt to update automatically.
        /// </summary>
        [Localized("globalCaptionAutoUpdate", "Install updates automatically")]
        Auto
    }
}
