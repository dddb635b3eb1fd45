/*
 * Shared declarations for the network layer. They include enums for assembly index levels, client
 * directions and command send targets, and an IMPLogFilter that answers each command event
 * (received, sent by mode or to a player, validated, executed) with a bool. An INetworkChecker
 * reports whether the connection is acting as client or server.
 */
using SM_Core;

namespace SM_NetworkCore
{
    internal enum AssemblyIndexOrder
    {
        ZeroLevel,
        FirstLevel,
        SecondLevel
    }
    
    public enum ClientDirection
    {
        In,
        Out,
        Left,
        Right,
        Both
    }

    public enum CmdSendMode
    {
        Server,
        Others,
        OthersLoaded,
        All,
        AllLoaded
    }

    public interface IMPLogFilter
    {
        bool IsTrapCmdReceived(CmdDesc desc);

        bool IsTrapCmdSended(CmdDesc desc, CmdSendMode mode);

        bool IsTrapCmdSended(CmdDesc desc, int playerId);

        bool IsTrapCmdValidate(LogType logType, CmdDesc desc, string msg);

        bool IsTrapCmdExecute(LogType logType, CmdDesc desc, string msg);
    }

    public interface INetworkChecker
    {
        bool IsClient();

        bool IsServer();
    }
}
