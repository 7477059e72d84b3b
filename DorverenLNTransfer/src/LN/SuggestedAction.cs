/*
 * Suggested follow-ups: NONE, RESTART_BSHELL or RESTART_CLIENT.
 */
namespace Dorveren.LN.Transfer.LN
{
    public enum SuggestedAction
    {
        NONE,
        RESTART_BSHELL,
        RESTART_CLIENT
    }
}
