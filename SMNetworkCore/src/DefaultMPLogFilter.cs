/*
 * Log filter whose every check returns true, so received, sent, validate and execute messages for
 * all commands pass, whatever the send mode, player id, log type or message.
 */
namespace SM_NetworkCore
{
    public class DefaultMPLogFilter : IMPLogFilter
    {
        public bool IsTrapCmdReceived(CmdDesc desc)
        {
            return true;
        }

        public bool IsTrapCmdSended(CmdDesc desc, CmdSendMode mode)
        {
            return true;
        }

        public bool IsTrapCmdSended(CmdDesc desc, int playerId)
        {
            return true;
        }

        public bool IsTrapCmdValidate(SM_Core.LogType logType, CmdDesc desc, string msg)
        {
            return true;
        }

        public bool IsTrapCmdExecute(SM_Core.LogType logType, CmdDesc desc, string msg)
        {
            return true;
        }
    }
}
