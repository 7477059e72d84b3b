/*
 * The three connection states: INITIAL, GOOD and BAD.
 */
namespace Dorveren.LN.Transfer.LN
{
    public enum ConnectionStatus
    {
        INITIAL,
        GOOD,
        BAD
    }
}
