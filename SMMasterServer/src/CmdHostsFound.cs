/*
 * Delivers candidate hosts for a find-game request that arrived on the current connection; a count
 * of zero is reported as game not found rather than as an empty list.
 */
namespace SM_MasterServer
{
    using SM_MasterServerCommands;
    using SM_NetworkCore;

    public class CmdHostsFound : CmdHandler<CmdHostsFoundDesc>
    {
        public CmdHostsFound() { }

        public override bool Validate()
        {
            return base.Validate() && m_desc.ClientInfo == MasterServerClient.ClientInfo;
        }

        public override void Execute()
        {
            base.Execute();

            if (m_desc.HostsCount > 0)
                MasterServerClient.HostsFound(m_desc.HostsInfo);
            else
                MasterServerClient.GameNotFound();
        }
    }
}
