/*
 * Pairs a field-matching option value with the text shown for it.
 */
namespace Seldanix.GISquirrel.Pro
{
    public class FieldMatchingOption
    {
        public FieldMatchingOptions Option { get; set; }
        public string DisplayValue { get; set; }
    }
}
