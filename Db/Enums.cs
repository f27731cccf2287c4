namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// The database systems a connection file can point to.
    /// </summary>
    public enum DatabaseType
    {
        Mssql,
        Pgsql
    }

    /// <summary>
    /// How a connection logs on: as the operating system user, or with a database user name and password.
    /// </summary>
    public enum AuthenticationType
    {
        OperatingSystem,
        SqlServer
    }

    /// <summary>
    /// What a feature class's data source is: an existing table or view, or a table GISquirrel created by importing.
    /// </summary>
    public enum DataSourceType
    {
        Unknown,
        Table,
        FeatureClass
    }

    /// <summary>
    /// The role a column can play in a feature class.
    /// </summary>
    public enum SpecialColumn
    {
        None,
        Identity,
        Geometry
    }

    /// <summary>
    /// Kinds of database objects.
    /// </summary>
    public enum ObjectTypes
    {
        Table
    }

    /// <summary>
    /// Which features of a layer are imported.
    /// </summary>
    public enum ImportMethod
    {
        All,
        Selected,
        SelectedRows = Selected
    }
}
