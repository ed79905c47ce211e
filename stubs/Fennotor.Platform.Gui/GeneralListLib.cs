// Stand-in for the GeneralListLib library: 004's MainGuiWindow imports its namespace and uses none of
// its types, so the namespace only has to exist. Not the library's code.
namespace GeneralListLib
{
    internal static class GeneralListLibNamespaceStandIn
    {
    }
}
