/*
 * Message categories numbered zero upward: informational, error, status and command.
 */
namespace Admx1001
{
    public enum Info
    {
        INFO,
        ERROR,
        STATUS,
        CMD
    };
}
