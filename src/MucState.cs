/*
 * What MucHealth.Check found out about the chest-sharing add-on; Unknown until it has run.
 */
namespace CraftFromStorage;

internal enum MucState
{
    Unknown,
    Missing,
    TooOld,
    PatchesMissing,
    Healthy,
}
