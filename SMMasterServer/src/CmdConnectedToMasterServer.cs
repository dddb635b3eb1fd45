/*
 * Handles the master server's greeting. It is accepted only when it arrived on the client's
 * current connection, and then the server's version is passed on for checking and the status
 * change.
 */
namespace SM_MasterServer
{
    using SM_MasterServerCommands;
    using SM_NetworkCore;

    public class CmdConnectedToMasterServer : CmdHandler<CmdConnectedToMasterServerDesc>
    {
        public CmdConnectedToMasterServer() { }

        public override bool Validate()
        {
            return base.Validate() && m_desc.ClientInfo == MasterServerClient.ClientInfo;
        }

        public override void Execute()
        {
            base.Execute();
            MasterServerClient.OnConnectedToServer(m_desc.Version);
        }
    }
}
