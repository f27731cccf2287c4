namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// A column of a table, and whether it can serve as the id or geometry column of a feature class.
    /// </summary>
    public class ColumnInfo(string columnName, SpecialColumn specialColumn)
    {
        public string ColumnName { get; } = columnName;

        public SpecialColumn SpecialColumn { get; } = specialColumn;
    }
}
