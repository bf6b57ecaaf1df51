// Stand-in for the game's GUIFramework namespace (assembly_valheim): nothing in the build names a type in it.
namespace GUIFramework
{
    internal static class NamespaceMarker { }
}
