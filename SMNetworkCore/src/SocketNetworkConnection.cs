/*
 * Implements the engine's network connection over TCP sockets, acting either as host around a
 * Server that accepts ClientInfo connections or as a client holding one ClientInfo to the host.
 * StartHost or Connect picks the role, which m_connectionType records and IsClient and IsServer
 * read. The Send overloads pack a CmdDesc once, write it to one or more ClientInfo objects and
 * hand commands addressed to LocalId straight to ProcessCommand. Received bytes come in on socket
 * callbacks through OnClientReadData to ProcessCommand, which decodes a CmdDesc, answers pings and
 * raises EventCmdReceived. With multithreaded false, events, decodes and pool returns are queued
 * in m_actionsQueue and run on the thread that calls Tick, so Tick must be called regularly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SM_Core;

namespace SM_NetworkCore
{
    public class SocketNetworkConnection : NetworkConnection
    {
        /// <summary>
        /// Stays None until StartHost runs or OnAsyncConnected confirms a connection; IsClient,
        /// IsServer and IsValid read only this field, not State.
        /// </summary>
        private enum ConnectionType
        {
            None,
            Client,
            Server
        }

        /// <summary>
        /// Keeps its own copy of the first len bytes of data, so the caller's buffer can be reused
        /// once the constructor returns.
        /// </summary>
        class Packet
        {
            public ClientInfo   m_client;
            public byte[]       m_data;
            public int          m_dataLen;

            public Packet(ClientInfo client, byte[] data, int len)
            {
                m_client  = client;
                m_data    = new byte[len];
                Array.Copy(data, m_data, len);
                m_dataLen = len;
            }
        }

        public interface ISocketNetworkAdapter : INetworkAdapter
        {
            int GetPort();
        }
        
        /// <summary>
        /// Id of the server on both sides. StartHost makes it the host's ServerId and LocalId, a
        /// client sets ServerId to it after connecting, and ProcessCommand uses it as the fallback
        /// sender id.
        /// </summary>
        private const int m_defaultServerId = 1;


        #region Members

        private HostInfo m_hostInfo;

        private ConnectionType m_connectionType = ConnectionType.None;

        /// <summary>
        /// Deferred work for single-threaded mode: socket callbacks and Send calls enqueue closures
        /// under a lock on this queue, and Tick runs them on its own thread.
        /// </summary>
        private Queue<Action>   m_actionsQueue      = new Queue<Action>();

        private Server          m_server            = null;
        private ClientInfo      m_client            = null;

        /// <summary>
        /// Set by StartHost or Connect; when true, events fire directly on whichever thread
        /// produced them (socket callback or sender) instead of going through m_actionsQueue.
        /// </summary>
        private bool            m_multithreaded     = false;
        #endregion

        public SocketNetworkConnection(INetworkAdapter networkAdapter) : base(networkAdapter) {}


        #region Logging

        private static object sm_cmdLocker = new object();

        /// <summary>
        /// The Conditional attribute drops every call to Log at compile time unless
        /// SOCKET_NETWORK_LOG is defined, so the message string is not even built.
        /// </summary>
        [Conditional("SOCKET_NETWORK_LOG")]
        [DebuggerStepThrough]
        private void Log(string message)
        {
            Logger.Log(" [" + DateTime.Now + "] SOCKET_NETWORK: " + message);
        }

        #endregion

        #region Base functions

        public override void Init()
        {
            base.Init();
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            if (m_actionsQueue == null)
            {
                Logger.LogError("m_actionsQueue is null");
            }
            
            lock (m_actionsQueue)
            {
                if (m_actionsQueue.Count > 0)
                {
                    // The count is fixed before the loop, so actions added while this batch runs
                    // wait for the next Tick. The lock is reentrant on this thread, so an action
                    // that calls Send can still enqueue, while socket threads trying to enqueue
                    // block until the batch ends. Example: 3 actions are queued and the second
                    // calls Send to one client, adding two more; 3 run now and 2 remain.
                    int queueCount = m_actionsQueue.Count;
                    for (int i = 0; i < queueCount; i++)
                    {
                        Action act = m_actionsQueue.Dequeue();

                        // A null entry is logged and skipped so the rest of the batch still runs.
                        if (act == null)
                        {
                            Logger.LogError("act in m_actionsQueue is null");

                            continue;
                        }
                        
                        act();
                    }
                }
            }
        }

        public override void DeInit()
        {
            // Only detaches this object's handlers and drops the references; the client socket and
            // server are not closed here, which is Disconnect's job.
            if (m_client != null)
            {
                lock (m_client)
                {
                    m_client.OnClose     -= OnClientClose;
                    m_client.OnReadBytes -= OnClientReadData;

                    m_client = null;
                }
            }
            if (m_server != null)
            {
                m_server.OnClientConnect -= OnClientConnect;
                m_server.OnClientReady   -= OnClientReady;

                m_server = null;
            }

            base.DeInit();
        }


        /// <summary>
        /// Starts hosting and throws HostErrorExeption if already a client. A SocketException from
        /// creating the Server is rethrown as HostErrorExeption with the same message, and leaves
        /// mode and state at None.
        /// </summary>
        public override void StartHost(HostInfo host, bool multithreaded)
        {
            Ping = 0;

            if (!IsClient())
            {
                m_multithreaded = multithreaded;
                
                m_hostInfo          = host;
                // The host is itself player 1: LocalId equals ServerId, so sends addressed to that
                // id are decoded locally instead of written to a socket.
                ServerId            = m_defaultServerId;
                LocalId             = ServerId;

                m_connectionType    = ConnectionType.Server;

                State               = NetworkState.ServerActive;

                try
                {
                    // The Server gets the base DelayController, with which OnClientConnect later
                    // registers each accepted client's id.
                    m_server                    = new Server(m_hostInfo.Port, DelayController);

                    m_server.OnClientConnect    += OnClientConnect;
                    m_server.OnClientReady      += OnClientReady;
                }
                catch (SocketException e)
                {
                    m_connectionType    = ConnectionType.None;
                    State               = NetworkState.None;
                    throw new HostErrorExeption(HostError.NetworkConnectionError, e.Message);
                }

                // Raised directly on the thread calling StartHost, not queued, in either threading
                // mode.
                EventServerInitialized.SafeInvoke();
            }
            else
            {
                Logger.LogWarning("Connection already works in client mode!");
                throw new HostErrorExeption(HostError.NetworkConnectionError, "Connection already works in client mode!");
            }
        }

        public override void Connect(string ip, int port, bool multithreaded)
        {
            Ping = 0;
            
            if (!IsServer())
            {
                m_multithreaded = multithreaded;
                
                // State changes here, but m_connectionType becomes Client only in
                // OnAsyncConnected, so IsClient stays false while the attempt is pending.
                State = NetworkState.ClientConnectingToHost;

                // Dns.GetHostEntry accepts a host name or an address string; only the first IPv4
                // entry found is tried, as the break below ends the loop after it.
                var ips       = Dns.GetHostEntry(ip).AddressList;
                bool ipv4Found = false;
                foreach (var tcpIp in ips)
                {
                    if (tcpIp.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4Found  = true;

                        var client = new Socket(
                            AddressFamily.InterNetwork,
                            SocketType.Stream,
                            ProtocolType.Tcp);

                        // NoDelay turns off Nagle batching so small command packets are sent at
                        // once.
                        client.NoDelay = true;
                        // The socket itself is passed as the async state so OnAsyncConnected can
                        // finish the connect and either keep or close it.
                        var connectResult = client.BeginConnect(tcpIp, port, OnAsyncConnected, client);

                        // Waits at most 5000 ms for the connect; the result itself is handled in
                        // OnAsyncConnected. Closing the socket aborts a pending attempt, and
                        // OnAsyncConnected then reports the failure.
                        int timeoutInMs = 5 * 1000;
                        connectResult.AsyncWaitHandle.WaitOne(timeoutInMs);
                        
                        if (!connectResult.IsCompleted)
                        {
                            client.Close();
                        }
                        
                        break;
                    }
                }

                if (!ipv4Found)
                {
                    throw new ConnectionException("Not found IPv4 address for " + ip);
                }
            }
            else
            {
                Logger.LogWarning("Connection already works in server mode!");
                
                // Here EventFailedToConnect fires synchronously, unlike the failure path in
                // OnAsyncConnected, which may be queued.
                EventFailedToConnect.SafeInvoke();
            }
        }
        
        public override void Disconnect()
        {
            if (m_client != null)
            {
                lock(m_client)
                {
                    m_client.Close();
                }
            }
            
            if (m_server != null)
            {
                // The shutdown event is raised or queued before m_server.Close is called.
                if (m_multithreaded)
                    EventServerShutdown.SafeInvoke();
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventServerShutdown.SafeInvoke();
                                               }
                        );
                }

                m_server.Close();
            }

            // The m_client and m_server references stay set; only DeInit clears them.
            m_connectionType = ConnectionType.None;

            State = NetworkState.None;
        }

        public override void Kick(int clientId)
        {
            // On a client, kicking anyone means leaving the host, so clientId is not looked at.
            if (IsClient())
            {
                Disconnect();
            }
            else if (clientId == ServerId)
            {
                Logger.LogWarning("Server tries kicking itself");
            }
            else if (m_server.ContainsClient(clientId))
            {
                ClientInfo client = m_server[clientId];
                // The reason text is passed on to ClientInfo.Close.
                client.Close("Kicked by server.");
            }
            else
            {
                Logger.LogError("ClientInfo for '" + clientId + "' not found");
            }
        }
        
        public override void Send(CmdDesc cmd)
        {
            // Client-side send to the host; nothing happens before a connection exists, since
            // m_client stays null until OnAsyncConnected succeeds.
            if(m_client != null)
            {
                // Locking m_client serialises this send with Disconnect and DeInit, which lock the
                // same object.
                lock(m_client)
                {
                    if (!IsClient())
                    {
                        Logger.LogError("Connection not in client mode. Can't send cmd " + cmd.Name());
                        return;
                    }

                    int packetSize = 0;
                    
                    // PackData returns the buffer and puts the count of bytes to send in
                    // packetSize; only that count is passed to traffic stats and the socket.
                    byte[] data = PackData(cmd, out packetSize);
                    
                    NetworkTraffic.PacketSended(cmd.GetType(), packetSize);
                    
                    m_client.Send(data, packetSize);

                    // The event gets this client's own id, not ServerId.
                    if (m_multithreaded)
                        EventCmdSended.SafeInvoke(cmd, m_client.ID);
                    else
                    {
                        lock (m_actionsQueue)
                            m_actionsQueue.Enqueue(() =>
                                                   {
                                                       EventCmdSended.SafeInvoke(cmd, m_client.ID);
                                                   }
                            );
                    }
                }
                
                // Logged with mode Server and pooled only after the lock is released; ReturnToPool
                // defers the return in single-threaded mode.
                MPLogger.LogCmdSended(cmd, CmdSendMode.Server);
                
                ReturnToPool(cmd);
            }

        }

        public override void Send(CmdDesc cmd, int clientId)
        {
            if (!IsServer())
            {
                Logger.LogError("Connection not in server mode. Can't send cmd " + cmd.Name());
                return;
            }

            int packetSize = 0;
            
            byte[] data = PackData(cmd, out packetSize);

            // A command to the host's own id is decoded right away through ProcessCommand with a
            // null sender, even in single-threaded mode; it counts as from LocalId, adds no
            // traffic and raises no EventCmdSended.
            if (clientId == LocalId)
            {
                ProcessCommand(null, data, packetSize);
            }
            else if (m_server.ContainsClient(clientId))
            {
                ClientInfo   client = m_server[clientId];
                
                NetworkTraffic.PacketSended(cmd.GetType(), packetSize);
                
                client.Send(data, packetSize);

                if (m_multithreaded)
                    EventCmdSended.SafeInvoke(cmd, clientId);
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventCmdSended.SafeInvoke(cmd, clientId);
                                               }
                        );
                }
            }
            else
            {
                // An unknown id is only logged; MPLogger below still records the send.
                Logger.LogError("ClientInfo for '" + clientId + "' not found");
            }

            MPLogger.LogCmdSended(cmd, clientId);
            
            ReturnToPool(cmd);
        }

        public override void Send(CmdDesc cmd, ClientInfo clientInfo)
        {
            if (!IsServer())
            {
                Logger.LogError("Connection not in server mode. Can't send cmd " + cmd.Name());
                return;
            }
            
            int packetSize = 0;
            
            byte[] data = PackData(cmd, out packetSize);
            
            // Membership is checked by the ClientInfo object, so there is no local loopback in
            // this overload, and MPLogger records only delivered sends.
            if (m_server.ContainsClient(clientInfo))
            {

                NetworkTraffic.PacketSended(cmd.GetType(), packetSize);
                
                clientInfo.Send(data, packetSize);

                if (m_multithreaded)
                    EventCmdSended.SafeInvoke(cmd, clientInfo.ID);
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventCmdSended.SafeInvoke(cmd, clientInfo.ID);
                                               }
                        );
                }

                MPLogger.LogCmdSended(cmd, clientInfo.ID);
            }
            else
            {
                Logger.LogError("ClientInfo for '" + clientInfo.ID + "' not found");
            }
            
            ReturnToPool(cmd);
        }

        public override void Send(CmdDesc cmd, List<int> clientsId)
        {
            if (!IsServer())
            {
                Logger.LogError("Connection not in server mode. Can't send cmd " + cmd.Name());
                return;
            }

            bool dataSended = false;

            int packetSize = 0;
            
            byte[] data = PackData(cmd, out packetSize);
            
            // The one packed buffer is reused for every recipient. EventCmdSended is raised or
            // queued for each id in the list, whichever branch that id took.
            foreach (int clientId in clientsId)
            {
                if (clientId == LocalId)
                {
                    ProcessCommand(null, data, packetSize);
                }
                else if (m_server.ContainsClient(clientId))
                {
                    ClientInfo client = m_server[clientId];

                    client.Send(data, packetSize);
                    
                    dataSended = true;
                }
                else
                {
                    Logger.LogError("ClientInfo for '" + clientId + "' not found");
                }

                if (m_multithreaded)
                    EventCmdSended.SafeInvoke(cmd, clientId);
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventCmdSended.SafeInvoke(cmd, clientId);
                                               }
                        );
                }
            }

            // Traffic is counted once per call, not per recipient, and only if at least one socket
            // send happened. Example: ids {1, 5, 7} on a host with 5 and 7 connected count one
            // packet, and id 1 is decoded locally.
            if (dataSended)
            {

                NetworkTraffic.PacketSended(cmd.GetType(), packetSize);
                
            }
            
            // Logged as CmdSendMode.Others whatever the list holds.
            MPLogger.LogCmdSended(cmd, CmdSendMode.Others);
            
            ReturnToPool(cmd);
        }
      

        public override void SendAllClients(CmdDesc cmd)
        {
            if (!IsServer())
            {
                Logger.LogError("Connection not in server mode. Can't send cmd " + cmd.Name());
                return;
            }

            int packetSize = 0;
            
            byte[] data = PackData(cmd, out packetSize);

            bool dataSended = false;

            // Unlike the list overload there is no LocalId check here, so only what
            // m_server.Clients yields is sent to.
            foreach (ClientInfo client in m_server.Clients)
            {
                client.Send(data, packetSize);
                
                dataSended = true;
                
                if (m_multithreaded)
                    EventCmdSended.SafeInvoke(cmd, client.ID);
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventCmdSended.SafeInvoke(cmd, client.ID);
                                               }
                        );
                }
            }

            if (dataSended)
            {
                
                NetworkTraffic.PacketSended(cmd.GetType(), packetSize);
                
            }
            
            // Logged as CmdSendMode.All, with the same once-per-call traffic counting as above.
            MPLogger.LogCmdSended(cmd, CmdSendMode.All);
            
            ReturnToPool(cmd);
        }

        /// <summary>
        /// In single-threaded mode the sent events of cmd wait for the next Tick, so cmd goes back
        /// to its pool after them.
        /// </summary>
        private void ReturnToPool(CmdDesc cmd)
        {
            // In multithreaded mode the command goes back at once, after its sent events have
            // already run synchronously.
            if (m_multithreaded)
                cmd.ReturnToPool();
            else
            {
                lock (m_actionsQueue)
                    m_actionsQueue.Enqueue(() => { cmd.ReturnToPool(); });
            }
        }

        #endregion

        #region Accesors

        public override bool IsClient()
        {
            return (m_connectionType == ConnectionType.Client);
        }

        public override bool IsServer()
        {
            return (m_connectionType == ConnectionType.Server);
        }

        /// <summary>
        /// Becomes true only once a role is set, so it is false while Connect is still waiting.
        /// </summary>
        public override bool IsValid()
        {
            return (IsClient() || IsServer());
        }

        public override bool IsAvailable()
        {
            return true;
        }


        public HostInfo GetHostInfo()
        {
            return m_hostInfo;
        }

        #endregion

        public ClientInfo GetClientInfo()
        {
            return m_client;
        }

        public Server GetServerInfo()
        {
            return m_server;
        }

        #region Socket functions

        /// <summary>
        /// Runs on a socket callback thread when BeginConnect completes, including after Connect
        /// closed the socket on timeout; any exception from EndConnect counts as a failed connect.
        /// </summary>
        private void OnAsyncConnected(IAsyncResult ar)
        {
            Socket socket           = (Socket)ar.AsyncState;
            bool   successConnected = false;
            
            try
            {
                socket.EndConnect(ar);
                
                successConnected = true;
            }
            catch (Exception)
            {
                successConnected = false;
            }

            if (socket != null && (successConnected && socket.Connected))
            {
                ServerId = m_defaultServerId;
                
                m_client = new ClientInfo(socket, false);
                
                // Handlers are attached before BeginReceive so no read or close from this socket
                // is missed; LocalId becomes the ID the new ClientInfo carries.
                lock (m_client)
                {
                    m_client.OnClose     += OnClientClose;
                    m_client.OnReadBytes += OnClientReadData;

                    m_client.BeginReceive();
                    
                    LocalId = m_client.ID;
                }
                
                // The client registers its own id with DelayController, as OnClientConnect does
                // for each client on the host.
                DelayController.AddPlayerId(LocalId);
                
                // State is set before the mode, and both are set before the connected event is
                // raised or queued.
                State               = NetworkState.ClientActive;
                m_connectionType    = ConnectionType.Client;

                if (m_multithreaded)
                    EventConnectedToServer.SafeInvoke();
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventConnectedToServer.SafeInvoke();
                                               }
                        );
                }
                
                // OnNeedPlayerPing runs on this callback thread in both threading modes.
                OnNeedPlayerPing(LocalId);
            }
            else
            {
                Logger.LogError("Connection with remote node is failed. ");
                // The socket is closed whether EndConnect threw or the socket simply is not
                // connected.
                socket.Close();

                if (m_multithreaded)
                    EventFailedToConnect.SafeInvoke();
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventFailedToConnect.SafeInvoke();
                                               }
                        );
                }

                // Resetting the mode keeps IsServer false, so a later Connect is not refused.
                State               = NetworkState.None;
                m_connectionType    = ConnectionType.None;

            }
        }


        private bool OnClientConnect(Server server, ClientInfo client)
        {
            // Notifications from any Server other than m_server are refused with false.
            if (server != m_server)
                return false;
            
            DelayController.AddPlayerId(client.ID);

            // Attaching here routes this client's reads to ProcessCommand and its close to
            // OnClientClose.
            client.OnClose     += OnClientClose;
            client.OnReadBytes += OnClientReadData;

            return true;
        }

        private bool OnClientReady(Server server, ClientInfo client)
        {
            // EventPlayerConnected follows the Server's ready notification, not the accept handled
            // in OnClientConnect.
            if (m_multithreaded)
                EventPlayerConnected.SafeInvoke(client);
            else
            {
                lock (m_actionsQueue)
                    m_actionsQueue.Enqueue(() =>
                                           {
                                               EventPlayerConnected.SafeInvoke(client);
                                           }
                    );
            }

            return true;
        }

        private void OnClientReadData(ClientInfo ci, byte[] bytes, int len)
        {
            // In single-threaded mode the closure holds the bytes array and decodes it later on
            // the Tick thread.
            if (m_multithreaded)
                ProcessCommand(ci, bytes, len);
            else
                lock (m_actionsQueue)

                    m_actionsQueue.Enqueue(() => { ProcessCommand(ci, bytes, len); }
                    );
        }

        /// <summary>
        /// Decodes one received or locally looped command. The sender is LocalId for local sends
        /// and for everything a client receives. On the host it is the client's ID, or the server's
        /// id when that client is no longer registered.
        /// </summary>
        private void ProcessCommand(ClientInfo from, byte[] data, int len)
        {
            // Worked cases on the host: from == null (loopback) gives LocalId, which is 1; a
            // registered client with ID 7 gives 7; a ClientInfo no longer in m_server keeps this
            // default of 1.
            int fromId = m_defaultServerId;

            if (from == null || IsClient())
            {
                fromId = LocalId;
            }
            else if (IsServer() && m_server.ContainsClient(from))
            {
                fromId = from.ID;
            }

            int readedBytes = 0;
            
            // Unpack reports through readedBytes how many bytes it consumed; the traffic count and
            // length check below use that number.
            CmdDesc desc = CmdDesc.Unpack(data, 0, len, out readedBytes);

            if (desc == null)
            {
                Logger.LogWarning("Received data invalid. Try get Desc by AssemblyIndex");
                
                // Fewer than 4 bytes cannot hold the leading int, so only the sender's address is
                // logged.
                if (len < sizeof(int))
                {
                    Logger.LogError("Invalid data received from '" + NetUtils.RemoteIpAddres(from) + "'");
                }
                else
                {
                    // The first 4 bytes are read as an int in the machine's byte order and used
                    // only to name the command type in the warning; nothing is dispatched.
                    int       generatedAssemblyIndex = BitConverter.ToInt32(data, 0);
                    
                    CmdDesc   descByIndex          = CmdDesc.GetDesc(generatedAssemblyIndex);
                    
                    if(descByIndex != null)
                    {
                        Logger.LogWarning(String.Format("Wrong CmdDesc with AssemblyIndex {0} recieved. This is {1}. Length {2}, readed {3}", generatedAssemblyIndex, descByIndex.Name(), len, readedBytes));
                    }
                    else
                    {
                        Logger.LogWarning(String.Format("Wrong CmdDesc with AssemblyIndex {0} recieved. Not found desc with the same AssemblyIndex. Length {1}, readed {2}", generatedAssemblyIndex, len, readedBytes));
                    }
                }
            }
            else
            {
                desc.From = fromId;

                // Local loopback sends, which have no sender, are not counted as received traffic.
                if (from != null)
                {
                    NetworkTraffic.PacketReceived(desc.GetType(), readedBytes);
                }
                

                // A ping is answered with a pooled CmdPingAnswerDesc, by a client to the host and
                // by the host to the ClientInfo it came from; the ping itself still reaches
                // EventCmdReceived below.
                if (desc is CmdPingDesc)
                {
                    CmdPingAnswerDesc answer = CmdDesc.Get<CmdPingAnswerDesc>();

                    answer.SomeData = 1;

                    if (IsClient())
                    {
                        Send(answer);
                    }
                    else if (IsServer())
                    {
                        Send(answer, from);
                    }
                }

                if (!IsClient() && desc is CmdPingAnswerDesc)
                {
                    // Half the time from m_pingStarted to the answer's arrival: an answer 120 ms
                    // later gives Ping 60. Skipped on a client.
                    Ping = (int) ((DateTime.Now - m_pingStarted).TotalMilliseconds / 2f);
                }
                
                // Trailing bytes beyond readedBytes only produce a warning; nothing parses them as
                // a further command.
                if (readedBytes < len)
                {
                    Logger.LogWarning(string.Format("{0} recieved. Length {1} but readed {2} bytes only.", desc.Name(), len, readedBytes));
                }


                // Raised directly; for socket data in single-threaded mode this whole method
                // already runs inside Tick.
                EventCmdReceived.SafeInvoke(desc);
            }
        }

        private void OnClientClose(ClientInfo clientInfo)
        {
            // On a client this is the link to the host closing; the mode drops to None at once
            // while the event may wait for Tick.
            if (IsClient())
            {
                m_connectionType = ConnectionType.None;

                if (m_multithreaded)
                    EventDisconnectedFromServer.SafeInvoke();
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventDisconnectedFromServer.SafeInvoke();
                                               }
                        );
                }
            }
            else if (IsServer())
            {
                if (m_multithreaded)
                    EventPlayerDisconnected.SafeInvoke(clientInfo.ID);
                else
                {
                    lock (m_actionsQueue)
                        m_actionsQueue.Enqueue(() =>
                                               {
                                                   EventPlayerDisconnected.SafeInvoke(clientInfo.ID);
                                               }
                        );
                }
            }

            // Runs whatever the mode, so the closed connection's id is removed from
            // DelayController even after the mode was reset above.
            DelayController.RemovePlayerId(clientInfo.ID);
        }

        #endregion
    }
}
