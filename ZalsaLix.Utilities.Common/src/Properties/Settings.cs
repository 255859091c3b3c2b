/*
 * Declares the per-user settings as typed properties over ApplicationSettingsBase, which loads and
 * stores each value by property name in the user's configuration. Changed values persist only once
 * Save is called. The string paths and SelectedUsers have no declared default and read as null
 * until set. Each bool and PurgeTempIfOlderThan takes its default from DefaultSettingValue.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace ZalsaLix.Utilities.Common.Properties
{
    /// <summary>
    /// The user's settings for the utility, kept by the .NET settings provider.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so it can be used from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        public string VersionPath
        {
            // Each key is the property's own name through nameof, so renaming a property renames
            // its stored setting, and values saved under the old name are no longer read.
            get => (string)this[nameof(VersionPath)];
            set => this[nameof(VersionPath)] = value;
        }

        [UserScopedSetting]
        public string ProgramsPath
        {
            get => (string)this[nameof(ProgramsPath)];
            set => this[nameof(ProgramsPath)] = value;
        }

        [UserScopedSetting]
        public string DataFolderName
        {
            get => (string)this[nameof(DataFolderName)];
            set => this[nameof(DataFolderName)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseAdvantageLocalServer
        {
            // The cast unboxes the stored value; when no user value exists,
            // DefaultSettingValue("False") is converted to false.
            get => (bool)this[nameof(UseAdvantageLocalServer)];
            set => this[nameof(UseAdvantageLocalServer)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DoNotAutoDetectOutlookVersion
        {
            get => (bool)this[nameof(DoNotAutoDetectOutlookVersion)];
            set => this[nameof(DoNotAutoDetectOutlookVersion)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Outlook2013OrGreater
        {
            // The only bool setting whose default is true.
            get => (bool)this[nameof(Outlook2013OrGreater)];
            set => this[nameof(Outlook2013OrGreater)] = value;
        }

        /// <summary>
        /// Age in days past which temp folders are purged.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("30")]
        public int PurgeTempIfOlderThan
        {
            get => (int)this[nameof(PurgeTempIfOlderThan)];
            set => this[nameof(PurgeTempIfOlderThan)] = value;
        }

        /// <summary>
        /// DomainAndUser of each user selected in an earlier session.
        /// </summary>
        [UserScopedSetting]
        public StringCollection SelectedUsers
        {
            // Null until first assigned, since no default is declared.
            get => (StringCollection)this[nameof(SelectedUsers)];
            set => this[nameof(SelectedUsers)] = value;
        }

        /// <summary>
        /// Every Addin setting defaults to false.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinAutofillLink
        {
            get => (bool)this[nameof(AddinAutofillLink)];
            set => this[nameof(AddinAutofillLink)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinBillEmailsFromPM
        {
            get => (bool)this[nameof(AddinBillEmailsFromPM)];
            set => this[nameof(AddinBillEmailsFromPM)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinOverwriteSettings
        {
            get => (bool)this[nameof(AddinOverwriteSettings)];
            set => this[nameof(AddinOverwriteSettings)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinPerUserPathMatching
        {
            get => (bool)this[nameof(AddinPerUserPathMatching)];
            set => this[nameof(AddinPerUserPathMatching)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinSaveAttachments
        {
            get => (bool)this[nameof(AddinSaveAttachments)];
            set => this[nameof(AddinSaveAttachments)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinSelectAttachments
        {
            get => (bool)this[nameof(AddinSelectAttachments)];
            set => this[nameof(AddinSelectAttachments)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinShowBrowse
        {
            get => (bool)this[nameof(AddinShowBrowse)];
            set => this[nameof(AddinShowBrowse)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddinShowLinkAndSend
        {
            get => (bool)this[nameof(AddinShowLinkAndSend)];
            set => this[nameof(AddinShowLinkAndSend)] = value;
        }
    }
}
