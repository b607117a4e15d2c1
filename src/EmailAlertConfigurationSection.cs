using System.Configuration;

namespace TView
{
    /// <summary>
    /// The config section type whose name is written into the section's type attribute.
    /// </summary>
    public class EmailAlertConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// A new section starts from the settings' defaults (port 25, default credentials), which
        /// Mono would otherwise reset to the types' zero values.
        /// </summary>
        public EmailAlertConfigurationSection()
        {
            EmailAlertConfiguration = new EmailAlertConfiguration();
        }

        /// <summary>
        /// The setter stores a plain EmailAlertConfiguration copy, since Mono cannot save a
        /// subclass in this slot.
        /// </summary>
        [ConfigurationProperty("EmailAlertConfiguration")]
        public EmailAlertConfiguration EmailAlertConfiguration
        {
            get { return (EmailAlertConfiguration)this["EmailAlertConfiguration"]; }
            set { this["EmailAlertConfiguration"] = new EmailAlertConfiguration(value); }
        }

        /// <summary>
        /// Mono writes an unmodified section back empty; a full save keeps the settings.
        /// </summary>
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, ConfigurationSaveMode.Full);
        }
    }
}
