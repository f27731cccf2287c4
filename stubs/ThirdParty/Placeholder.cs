// Stand-ins for libraries no registry serves here.
namespace ThirdParty.Stubs
{
    internal static class Placeholder
    {
    }
}
