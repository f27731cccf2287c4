/*
 * Typed user-scoped settings over ApplicationSettingsBase. Each property reads and writes the base
 * indexer under its own name through nameof, so that name is the key in the user's configuration
 * file, and renaming a property leaves its stored value behind. The string defaults are converted
 * to the property types on first read. Changes stay in memory until Save is called on Default.
 */
using System.Configuration;

namespace Seldanix.GISquirrel.Pro.Db.Properties
{
    /// <summary>
    /// The user's settings, kept in the user's configuration file.
    /// </summary>
    public sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so indexer access is thread-safe. Everything reads this
        /// one object, so a value set here shows up in later reads, such as the SQL that
        /// PgsqlDatabase builds.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        #region Connection

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastUsedConnectionFile
        {
            get => (string)this[nameof(LastUsedConnectionFile)];
            set => this[nameof(LastUsedConnectionFile)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastUsedDatabaseType
        {
            get => (string)this[nameof(LastUsedDatabaseType)];
            set => this[nameof(LastUsedDatabaseType)] = value;
        }

        /// <summary>
        /// Where the SQL Server Browser enumeration is sent: an address, or address:port (port 1434 if none).
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("255.255.255.255")]
        public string SqlBrowserAddress
        {
            get => (string)this[nameof(SqlBrowserAddress)];
            set => this[nameof(SqlBrowserAddress)] = value;
        }

        #endregion Connection

        #region Options

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IdColumnNameDefaultToDb
        {
            get => (bool)this[nameof(IdColumnNameDefaultToDb)];
            set => this[nameof(IdColumnNameDefaultToDb)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool MaintainOgcMetadata
        {
            get => (bool)this[nameof(MaintainOgcMetadata)];
            set => this[nameof(MaintainOgcMetadata)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AllowComputedViewKeys
        {
            // Read by PgsqlDatabase.GetColumns: when true, every integer column of a view is
            // reported as an Identity column.
            get => (bool)this[nameof(AllowComputedViewKeys)];
            set => this[nameof(AllowComputedViewKeys)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PreserveIdentifierCase
        {
            // Read by PgsqlDatabase.FormatIdentifier: when false, names are lower-cased with the
            // invariant culture.
            get => (bool)this[nameof(PreserveIdentifierCase)];
            set => this[nameof(PreserveIdentifierCase)] = value;
        }

        /// <summary>
        /// Database command timeout in seconds.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("30")]
        public int CommandTimeout
        {
            get => (int)this[nameof(CommandTimeout)];
            set => this[nameof(CommandTimeout)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UseBulkUpdate
        {
            get => (bool)this[nameof(UseBulkUpdate)];
            set => this[nameof(UseBulkUpdate)] = value;
        }

        #endregion Options

        #region Column names (equal to the resources of the same name)

        [UserScopedSetting, DefaultSettingValue("last_edited_user")]
        public string LastEditedByColumn
        {
            get => (string)this[nameof(LastEditedByColumn)];
            set => this[nameof(LastEditedByColumn)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("last_edited_date")]
        public string LastEditedDateColumn
        {
            get => (string)this[nameof(LastEditedDateColumn)];
            set => this[nameof(LastEditedDateColumn)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("shape_length")]
        public string ShapeLengthColumn
        {
            get => (string)this[nameof(ShapeLengthColumn)];
            set => this[nameof(ShapeLengthColumn)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("shape_area")]
        public string ShapeAreaColumn
        {
            get => (string)this[nameof(ShapeAreaColumn)];
            set => this[nameof(ShapeAreaColumn)] = value;
        }

        #endregion Column names
    }
}
