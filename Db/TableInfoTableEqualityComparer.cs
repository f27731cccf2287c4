/*
 * Equates feature-class infos by schema and table name alone, under the given StringComparison;
 * two nulls are equal, one null is not. GetHashCode uses the same comparison, so with
 * OrdinalIgnoreCase, Public.Roads and public.roads compare and hash alike.
 */
namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Compares feature classes by their table: the data source schema and name.
    /// </summary>
    public class TableInfoTableEqualityComparer(StringComparison comparison) : IEqualityComparer<GISquirrelTableInfo>
    {
        public bool Equals(GISquirrelTableInfo? x, GISquirrelTableInfo? y)
        {
            if (x is null || y is null)
            {
                return ReferenceEquals(x, y);
            }
            return string.Equals(x.DataSourceSchema, y.DataSourceSchema, comparison) && string.Equals(x.DataSource, y.DataSource, comparison);
        }

        public int GetHashCode(GISquirrelTableInfo obj)
        {
            return HashCode.Combine(obj.DataSourceSchema?.GetHashCode(comparison), obj.DataSource?.GetHashCode(comparison));
        }
    }
}
