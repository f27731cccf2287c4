namespace Seldanix.GISquirrel.Pro.Db
{
}
