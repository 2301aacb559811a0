/*
 * Description attribute whose stored text is a localization key; reading Description looks that
 * key up and falls back to the constructor's default text.
 */
using System.ComponentModel;
using Ac.Mui;

namespace MsiAppInstaller
{
    public class LocalizedAttribute : DescriptionAttribute
    {
        public LocalizedAttribute(string displayNameKey, string defaultValue) : base(displayNameKey)
        {
            _defaultValue = defaultValue;
        }

        private string _defaultValue;

        public override string Description { get { return Localization.GetString(DescriptionValue, _defaultValue); } }
    }
}
