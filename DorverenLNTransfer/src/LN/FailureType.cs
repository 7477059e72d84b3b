/*
 * Failure codes: NO_FAILURE for success, plus authentication, connect, execute, disconnect, token
 * and gateway failures.
 */
namespace Dorveren.LN.Transfer.LN
{
    public enum FailureType
    {
        NO_FAILURE,
        UNAUTHORIZED,
        OAUTH2_FAILED,
        CONNECT_FAILED,
        EXECUTE_FAILED,
        TOKEN_MISSING,
        NOT_CONNECTED,
        DISCONNECT_FAILED,
        ALREADY_CLOSED,
        GATEWAY_PROBLEM
    }
}
