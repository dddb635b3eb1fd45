/*
 * Declares boolean checks on command descriptions for received, sent, handled, validated and
 * executed commands.
 */
using SM_Core;

namespace SM_NetworkCore
{
	public interface  ILogFilter
	{
		bool IsTrapCmdReceived(CmdDesc desc);
		
		bool IsTrapCmdSended(CmdDesc desc, CmdSendMode mode);
		
		bool IsTrapCmdSended(CmdDesc desc, int playerId);
		
		bool IsTrapCmdHandle(LogType logType, CmdDesc desc, string msg);
		
		bool IsTrapCmdValidate(LogType logType, CmdDesc desc, string msg);

		bool IsTrapCmdExecute(LogType logType, CmdDesc desc, string msg);
	}
}
