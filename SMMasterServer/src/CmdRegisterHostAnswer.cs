/*
 * Passes the server's answer to a host registration, together with the URL it sent, to the client,
 * provided the command arrived on the current connection.
 */
namespace SM_MasterServer
{
    using SM_MasterServerCommands;
    using SM_NetworkCore;

    public class CmdRegisterHostAnswer : CmdHandler<CmdRegisterHostAnswerDesc>
    {
        public CmdRegisterHostAnswer() { }

        public override bool Validate()
        {
            return base.Validate() && m_desc.ClientInfo == MasterServerClient.ClientInfo;
        }

        public override void Execute()
        {
            base.Execute();
            MasterServerClient.OnRegisterHostAnswer(m_desc.RegisterHostAnswer, m_desc.HTTPServerUrl);
        }
    }
}
