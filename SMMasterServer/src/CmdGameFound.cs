/*
 * Delivers the answer to a find-game request when it came on the current connection: a found game
 * is passed on with its host, and anything else is raised as not found.
 */
namespace SM_MasterServer
{
    using SM_MasterServerCommands;
    using SM_NetworkCore;

    public class CmdGameFound : CmdHandler<CmdGameFoundDesc>
    {
        public CmdGameFound() { }

        public override bool Validate()
        {
            return base.Validate() && m_desc.ClientInfo == MasterServerClient.ClientInfo;
        }

        public override void Execute()
        {
            base.Execute();

            if (m_desc.GameFound)
                MasterServerClient.GameFound(m_desc.HostInfo);
            else
                MasterServerClient.GameNotFound();
        }
    }
}
