/*
 * Kinds of call: AUTHENTICATE, CONNECT, DISCONNECT and EXECUTE.
 */
namespace Dorveren.LN.Transfer.LN
{
    public enum CallType
    {
        AUTHENTICATE,
        CONNECT,
        DISCONNECT,
        EXECUTE
    }
}
