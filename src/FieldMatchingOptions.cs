namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// How input fields are matched to target fields. No option is in use yet.
    /// </summary>
    public enum FieldMatchingOptions
    {
    }
}
