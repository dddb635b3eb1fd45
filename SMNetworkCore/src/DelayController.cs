/*
 * Tracks, for each registered player, the time since a command was last received from them (in)
 * and the time since a ping was last sent to them (out). The connection's send and receive events
 * only queue player ids. Tick, driven by the caller, first applies queued removals, then zeroes
 * the queued timers. It then advances all timers by deltaTime and raises EventNeedPlayerKick or
 * EventNeedPlayerPing against limits from the connection's network adapter. Init must come before
 * Tick, and a player counts only after AddPlayerId.
 */
using System;
using System.Collections.Generic;
using SM_Core;

namespace SM_NetworkCore
{
    /// <summary>
    /// Класс отвечает за учет отставания клиента/сервера.
    /// Сервер определяет, отвечает ли клиент
    /// на его команды Ping.
    /// Клиент определяет, отвечает ли ему сервер на его
    /// команды Ping.
    /// 
    /// Необходимо учитывать, что ремоутные команды тоже
    /// учитываются как команды!
    /// Ремоут - команда от игрока, выполняемая другим игроком.
    /// 
    /// Обрабатываемые команды:
    ///  ПингА - отвечает за задержку от А к Б.
    ///  ПингБ - отвечает за задержку от Б к А.
    ///  РемотеПингА - отвечает за задержку для
    ///  игрока Б, кол-во команд от А к Б в ремоут команде.
    ///  РемотеПингБ - отвечает за задержку игрока А,
    ///  кол-во команд от Б к А в ремоут команде.
    ///  
    ///  Важно. Хоть ремоут команды не обрабатываются тут,
    ///  они все же учитываются в задержках.
    /// </summary>
    public class DelayController
    {
        /// <summary>
        /// Registered players; this list and each list below is guarded by DdMonitor.Lock on
        /// itself.
        /// </summary>
        private List<PlayerDelay> m_playersDelay = new List<PlayerDelay>();
        private List<Int32> m_playersToRemove = new List<Int32>();
        /// <summary>
        /// Player ids waiting for Tick to zero their in or out timer; an id can appear several
        /// times.
        /// </summary>
        private List<Int32> m_updateIn = new List<Int32>();
        private List<Int32> m_updateOut = new List<Int32>();

        private NetworkConnection m_connection = null;

        /// <summary>
        /// Both events are raised from Tick while the player list is locked. The kick event fires
        /// on every Tick while the player stays over the limit, until a removal is processed.
        /// </summary>
        public Action<Int32> EventNeedPlayerKick;
        public Action<Int32> EventNeedPlayerPing;

        private class PlayerDelay
        {
            public Int32 m_playerId;
            /// <summary>
            /// In deltaTime units; negative while a wait granted by NeedPlayerWaitLong runs off.
            /// </summary>
            public Single m_in;
            public Single m_out;

            public PlayerDelay( Int32 playerId)
            {
                m_playerId = playerId;
                m_in = 0;
                m_out = 0;
            }
        }

        public DelayController()
        {
        
        }

        public void Init(NetworkConnection connection)
        {
            m_connection = connection;
            m_connection.EventCmdSended += OnCmdSended;
            m_connection.EventCmdReceived += OnCmdReceived;
        }

        public void OnCmdSended(CmdDesc desc, int to)
        {
            // Only pings restart the outgoing timer; other sent commands leave it running.
            if(desc is CmdPingDesc)
            {
                UpdatePlayerDelayOut(to);
            }
        }

        public void OnCmdReceived(CmdDesc desc)
        {
            // Any received command, of any type, counts as a sign of life from its sender.
            UpdatePlayerDelayIn(desc.From);
        }

        public void Tick(float deltaTime)
        {
            PlayerDelay playerDelay;

            using(DdMonitor.Lock(m_playersToRemove))
            {
                // Removals run first, so a removed player's queued resets are dropped with it; ids
                // no longer registered are skipped.
                while(m_playersToRemove.Count > 0)
                {
                    playerDelay = GetPlayerDelay(m_playersToRemove[0]);
                    m_playersToRemove.Remove(m_playersToRemove[0]);
                    if(playerDelay == null)
                    {
                        continue;
                    }

                    using(DdMonitor.Lock(m_updateIn))
                    {
                        m_updateIn.Remove(playerDelay.m_playerId);
                    }
                    using(DdMonitor.Lock(m_updateOut))
                    {
                        m_updateOut.Remove(playerDelay.m_playerId);
                    }
                    using(DdMonitor.Lock(m_playersDelay))
                    {
                        m_playersDelay.Remove(playerDelay);
                    }
                }
            }

            using(DdMonitor.Lock(m_updateIn))
            {
                while(m_updateIn.Count > 0)
                {
                    playerDelay = GetPlayerDelay(m_updateIn[0]);
                    // A negative timer is left alone, so incoming traffic does not cut a granted
                    // wait short. With howLong 30 the timer starts at -30, climbs with each Tick,
                    // and resets resume only once it is at 0 or above.
                    if(playerDelay != null && playerDelay.m_in >= 0)
                    {
                        playerDelay.m_in = 0;
                    }
                    m_updateIn.Remove(m_updateIn[0]);
                }
            }

            using(DdMonitor.Lock(m_updateOut))
            {
                while(m_updateOut.Count > 0)
                {
                    playerDelay = GetPlayerDelay(m_updateOut[0]);
                    if(playerDelay != null && playerDelay.m_out >= 0)
                    {
                        playerDelay.m_out = 0;
                    }
                    m_updateOut.Remove(m_updateOut[0]);
                }
            }


            using (DdMonitor.Lock(m_playersDelay))
            {
                for (int i = 0; i < m_playersDelay.Count; i++)
                {
                    playerDelay = m_playersDelay[i];

                    playerDelay.m_in += deltaTime;
                    playerDelay.m_out += deltaTime;

                    // Example: with a max delay of 5, deltaTime 0.1 and no commands received, the
                    // kick is raised once m_in passes 5, around the 51st Tick, and again on every
                    // later Tick.
                    if (playerDelay.m_in > m_connection.NetworkAdapter.GetMaxDelayForPlayer(playerDelay.m_playerId))
                    {
                        if (EventNeedPlayerKick != null)
                        {
                            EventNeedPlayerKick(playerDelay.m_playerId);
                        }
                    }

                    // A time-to-ping of 0 or less turns pinging off. Zeroing m_out here makes the
                    // event fire at most once per interval; sending the ping also zeroes it
                    // through OnCmdSended on a later Tick.
                    if (m_connection.NetworkAdapter.GetTimeToPing() > 0 && playerDelay.m_out > m_connection.NetworkAdapter.GetTimeToPing())
                    {
                        playerDelay.m_out = 0;
                        if (EventNeedPlayerPing != null)
                        {
                            EventNeedPlayerPing(playerDelay.m_playerId);
                        }
                    }
                }
            }
        }

        public void DeInit()
        {
            // Unsubscribes from the connection and empties every list, so no player is tracked
            // afterwards.
            m_connection.EventCmdReceived -= OnCmdReceived;
            m_connection.EventCmdSended -= OnCmdSended;
            using(DdMonitor.Lock(m_playersDelay))
            {
                m_playersDelay.Clear();
            }
            using(DdMonitor.Lock(m_playersToRemove))
            {
                m_playersToRemove.Clear();
            }
            using(DdMonitor.Lock(m_updateIn))
            {
                m_updateIn.Clear();
            }
            using(DdMonitor.Lock(m_updateOut))
            {
                m_updateOut.Clear();
            }
        }

        public Single GetPlayerDelayIn(Int32 playerId)
        {
            var delay = GetPlayerDelay(playerId);
            // An unknown id gives -1. The server id has no entry on the host, whose own delay is 0.
            if(delay == null &&
                playerId != m_connection.ServerId)
            {
                return -1;
            }
            return delay == null ? 0 : delay.m_in;
        }

        /// <summary>
        /// Besides the -1 and 0 cases, a registered player under a granted wait also reads negative
        /// here.
        /// </summary>
        public Single GetPlayerDelayOut(Int32 playerId)
        {
            var delay = GetPlayerDelay(playerId);
            if(delay == null &&
                playerId != m_connection.ServerId)
            {
                return -1;
            }
            return delay == null ? 0 : delay.m_out;
        }

        /// <summary>
        /// Игрок по какой-либо причине не будет высылать команды для сервера.
        /// Метод предотвращает кик игрока.
        /// </summary>
        /// <param name="playerId"></param>
        public void NeedPlayerWaitLong(Int32 playerId, Single howLong)
        {
            var playerDelay = GetPlayerDelay(playerId);
            if(playerDelay == null)
            {
                return;
            }

            // Both timers start at -howLong, so a kick needs howLong plus the max delay: with
            // howLong 20 and a max delay of 5, about 25 of silence. Pings are held back the same
            // way.
            playerDelay.m_out = -howLong;
            playerDelay.m_in = -howLong;
        }

        /// <summary>
        /// Игрок закончил по какой-либо причине не высылать команды серверу.
        /// Если не произвести сброс, удар по выдержке по сети будет двойной.
        /// </summary>
        /// <param name="playerId"></param>
        public void ResetPlayerWaitLong(Int32 playerId)
        {
            var playerDelay = GetPlayerDelay(playerId);
            if(playerDelay == null)
            {
                return;
            }

            // Zeroing both ends a granted wait at once; the player then has the full max delay
            // again, counted from now.
            playerDelay.m_out = 0;
            playerDelay.m_in = 0;
        }

        private void UpdatePlayerDelayIn(Int32 playerId)
        {
            using(DdMonitor.Lock(m_updateIn))
            {
                // On a host, commands whose sender is the local id are not counted; on a client,
                // every sender is.
                if(m_connection.IsClient() || m_connection.LocalId != playerId)
                {
                    m_updateIn.Add(playerId);
                }
            }
        }

        private void UpdatePlayerDelayOut(Int32 playerId)
        {
            using(DdMonitor.Lock(m_updateOut))
            {
                m_updateOut.Add(playerId);
            }
        }

        public void AddPlayerId(Int32 playerId)
        {
            using(DdMonitor.Lock(m_playersDelay))
            {
                // A duplicate id logs a warning and keeps the existing timers.
                if(m_playersDelay.Find(c => c.m_playerId == playerId) != null)
                {
                    Logger.LogWarning("PlayerDelay with ID " + playerId + " already exist!");
                    return;
                }
                m_playersDelay.Add(new PlayerDelay(playerId));
            }
        }

        public void RemovePlayerId(Int32 playerId)
        {
            using(DdMonitor.Lock(m_playersToRemove))
            {
                // Removal is deferred: the player stays tracked until the next Tick, which removes
                // it before raising any events.
                m_playersToRemove.Add(playerId);
            }
        }

        private PlayerDelay GetPlayerDelay(Int32 playerId)
        {
            using(DdMonitor.Lock(m_playersDelay))
            {
                // An unknown id gives null with a warning; callers treat null as unregistered.
                PlayerDelay result = m_playersDelay.Find(c => c.m_playerId == playerId);
                if(result == null)
                {
                    Logger.LogWarning("PlayerDelay with ID " + playerId + " isn't found. Already disconnected?");
                }
                return result;
            }
        }
    }
}
