namespace Seldanix.GISquirrel.Pro.Db
{
    public static class DbFactory
    {
        /// <summary>
        /// The database access for a connection file, or null if its database type has none.
        /// </summary>
        public static IDatabase? CreateDb(ConnectionFile connectionFile)
        {
            return connectionFile?.DatabaseType switch
            {
                DatabaseType.Mssql => new MssqlDatabase(connectionFile),
                DatabaseType.Pgsql => new PgsqlDatabase(connectionFile),
                _ => null
            };
        }
    }
}
