/*
 * Enumerates three wire states for a requirement: Absent, Have and DontHave.
 */
namespace Auga
{
    internal enum RequirementWireState
    {
        Absent,
        Have,
        DontHave
    }
}
