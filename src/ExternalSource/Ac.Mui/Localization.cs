using System.Globalization;
using System.Resources;

namespace Ac.Mui
{
    public static class Localization
    {
        private static readonly ResourceManager Strings = new ResourceManager("Ac.Mui.Strings", typeof(Localization).Assembly);

        /// <summary>
        /// The text for key in the user's language; defaultValue where no translation holds it.
        /// </summary>
        public static string GetString(string key, string defaultValue)
        {
            try
            {
                return Strings.GetString(key, CultureInfo.CurrentUICulture) ?? defaultValue;
            }
            catch (MissingManifestResourceException)
            {
                return defaultValue;
            }
        }
    }
}
