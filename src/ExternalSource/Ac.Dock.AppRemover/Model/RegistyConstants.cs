namespace Ac.Dock.AppRemover.Model
{
    public static class RegistyConstants
    {
        public const string Software = "Software";
        public const string Owner = "Ixvira";
        public const string LauncherName = "SmartRevit";
        public const string Apps = "Apps";

        /// <summary>
        /// The key that holds a key for each app of the current Revit version.
        /// </summary>
        public const string PathToKeys = Software + @"\" + Owner + @"\" + LauncherName + @"\" + Apps + @"\2017";
    }
}
