/*
 * Stores a received host list in the client; unlike the other handlers it adds no
 * current-connection check.
 */
namespace SM_MasterServer
{
    using SM_MasterServerCommands;
    using SM_NetworkCore;

    public class CmdHostList : CmdHandler<CmdHostListDesc>
    {
        public CmdHostList() { }

        public override void Execute()
        {
            base.Execute();
            MasterServerClient.OnHostListReceived(m_desc.HostList);
        }
    }
}
