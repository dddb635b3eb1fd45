/*
 * Holds one player's identity and session state, serializes it in a fixed field order, and reports
 * changes to subscribers. Each property setter compares against the stored value. On a difference
 * it sets a changed flag and calls CheckChanges, which raises EventInfoChanged and clears the
 * flag. Clone and CopyDataFrom switch reporting off while copying so a bulk copy does not raise
 * one event per field. CopyDataFrom then raises at most one event at the end.
 */
using System;
using System.Text;

namespace SM_NetworkCore
{
    public class PlayerInfo : INetworkData
    {
        //===========================================================================================
        //
        //  Public Methods
        //
        //===========================================================================================
        #region Public Methods

        public PlayerInfo()
        {
            // The constructor writes the fields directly, so it sets no changed flag. Numeric
            // fields and Platform keep their zero defaults.
            m_token = string.Empty;
            m_name = string.Empty;
            m_currentState = State.Underfined;
            m_currentGameSate = GameState.Equip;
        }

        public void WriteTo(DataWriter writer)
        {
            // Layout: int Id, int MpuId, two length-prefixed strings, then five single bytes. With
            // Token empty and Name "Bob" this is 4+4+(4+0)+(4+6)+5 = 27 bytes.
            writer.Write(Id);
            writer.Write(MpuId);
            writer.Write(Token);
            writer.Write(Name);
            writer.Write(AOFLevel);
            writer.Write(FamePoints);
            writer.Write((byte)Platform);
            writer.Write((byte)CurrentState);
            writer.Write((byte)CurrentGameSate);
        }

        public void ReadFrom(DataReader reader)
        {
            // Assignments go through the setters with reporting on, so each differing field raises
            // its own event when a subscriber exists. A new Id and a new Name raise two events.
            Id = reader.GetInt();
            MpuId = reader.GetInt();
            Token = reader.GetString();
            Name = reader.GetString();
            AOFLevel = reader.GetByte();
            FamePoints = reader.GetByte();
            // Each byte is cast without a range check, so an unlisted value passes through as an
            // unnamed enum value.
            Platform = (PlatformType)reader.GetByte();
            CurrentState = (State)reader.GetByte();
            CurrentGameSate = (GameState)reader.GetByte();
        }

        public PlayerInfo Clone()
        {
            PlayerInfo playerData = new PlayerInfo();
            // Reporting is off while copying, so the setters only set the changed flag.
            playerData.m_needCheckChanges = false;
            playerData.Id = Id;
            playerData.MpuId = MpuId;
            playerData.Token = Token;
            playerData.Name = Name;
            playerData.AOFLevel = AOFLevel;
            playerData.FamePoints = FamePoints;
            playerData.Platform = Platform;
            playerData.CurrentState = CurrentState;
            playerData.CurrentGameSate = CurrentGameSate;
            // Nothing is raised here. If any copied field differed from the defaults, the clone
            // keeps its changed flag set until a later CheckChanges finds a subscriber.
            playerData.m_needCheckChanges = true;
            return playerData;
        }

        /// <summary>
        /// With fromServer true, the backing fields are written directly, so the copy sets no flag
        /// and the closing CheckChanges raises only an already pending change. Otherwise the
        /// setters run with reporting off, so any differing field sets the flag and one event
        /// covers the whole copy.
        /// </summary>
        public void CopyDataFrom(PlayerInfo other, bool fromServer = false)
        {
            m_needCheckChanges = false;
            if (fromServer)
            {
                m_id = other.Id;
                m_mpuId = other.MpuId;
                m_token = other.m_token;
                m_name = other.Name;
                m_aofLevel = other.AOFLevel;
                m_famePoints = other.FamePoints;
                m_platform = other.Platform;
                m_currentState = other.CurrentState;
                m_currentGameSate = other.CurrentGameSate;
            }
            else
            {
                Id = other.Id;
                MpuId = other.MpuId;
                Token = other.Token;
                Name = other.Name;
                AOFLevel = other.AOFLevel;
                FamePoints = other.FamePoints;
                Platform = other.Platform;
                CurrentState = other.CurrentState;
                CurrentGameSate = other.CurrentGameSate;
            }
            m_needCheckChanges = true;
            // The single notification point for the copy. Without a subscriber, the flag stays set
            // for a later call.
            CheckChanges();
        }

        /// <summary>
        /// Appends one line per field, in the same order WriteTo uses, and returns the same
        /// builder.
        /// </summary>
        public StringBuilder ToString(StringBuilder sb)
        {
            sb.AppendLine("Player info:");
            sb.Append("ID = ").AppendLine(Id.ToString());
            sb.Append("MPU ID = ").AppendLine(MpuId.ToString());
            sb.Append("Token = ").AppendLine(Token);
            sb.Append("Name = ").AppendLine(Name);
            sb.Append("AOFLevel = ").AppendLine(AOFLevel.ToString());
            sb.Append("Fame points = ").AppendLine(FamePoints.ToString());
            sb.Append("Platform = ").AppendLine(Platform.ToString());
            sb.Append("State = ").AppendLine(CurrentState.ToString());
            sb.Append("Current game state = ").AppendLine(CurrentGameSate.ToString());

            return sb;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// m_needCheckChanges is off during bulk copies. With no subscriber the flag is left set
        /// rather than lost, so the first check after someone subscribes still reports it.
        /// </summary>
        private void CheckChanges()
        {
            if (m_needCheckChanges && m_changed && m_eventInfoChanged != null)
            {
                // Cleared first, so each pending batch of changes is reported once.
                m_changed = false;
                m_eventInfoChanged(this);
            }
        }

        #endregion

        //===========================================================================================
        //
        //  Public Types
        //
        //===========================================================================================
        #region Public Types

        public enum State : byte
        {
            Underfined = 0, // Не определен
            Lobby = 1,      // В лобби
            Loading = 2,    // Загружает бой
            Loaded = 3,     // Загрузил бой
        }

        /// <summary>
        /// GameState серверный, показывает текущее состояние игрока в бою.
        /// </summary>
        public enum GameState : byte
        {
            /// <summary>
            /// Sent as one byte. The constructor starts players in Equip, not in Fight (0).
            /// </summary>
            Fight = 0,   //В бою   
            Equip = 1,   //В процессе смены вооружения
            Leave = 2,   //Покинул бой
            Respawn = 3, //Показывает что игрок проиграл и находится в процессе респавна.
        }

        public enum PlatformType : byte
        {
            Underfined = 0,
            Android = 1,
            IOS = 2,
            Standalone = 3,
        }

        #endregion

        /// <summary>
        /// Handlers get the changed instance and run synchronously inside the setter or
        /// CopyDataFrom call that caused the change.
        /// </summary>
        public event Action<PlayerInfo> EventInfoChanged
        {
            add { m_eventInfoChanged += value; }
            remove { m_eventInfoChanged -= value; }
        }

        //===========================================================================================
        //
        //  Public Properties
        //
        //===========================================================================================
        #region Public Properties

        /// <summary>
        /// ID зарегистрированного игрока - Cборка
        /// </summary>
        public int Id
        {
            get { return m_id; }
            set
            {
                // An equal value is ignored, so reassigning the same Id raises nothing.
                if (m_id != value)
                {
                    m_id = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        /// <summary>
        /// ID игрока - Xsolla
        /// </summary>
        public int MpuId
        {
            get { return m_mpuId; }
            set
            {
                if (m_mpuId != value)
                {
                    m_mpuId = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        public string Token
        {
            get { return m_token; }
            set
            {
                // String inequality compares contents, so an equal string raises nothing, while
                // null differs from the empty default.
                if (m_token != value)
                {
                    m_token = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        public string Name
        {
            get { return m_name; }
            set
            {
                if (m_name != value)
                {
                    m_name = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        public State CurrentState
        {
            get { return m_currentState; }
            set
            {
                if (m_currentState != value)
                {
                    m_currentState = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        /// <summary>
        /// GameState серверный, показывает текущее состояние игрока в бою.
        /// </summary>
        public GameState CurrentGameSate
        {
            get { return m_currentGameSate; }
            set
            {
                if (m_currentGameSate != value)
                {
                    m_currentGameSate = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        public byte AOFLevel
        {
            get { return m_aofLevel; }
            set
            {
                if (m_aofLevel != value)
                {
                    m_aofLevel = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        public byte FamePoints
        {
            get { return m_famePoints; }
            set
            {
                if (m_famePoints != value)
                {
                    m_famePoints = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        /// <summary>
        /// Type of device. Android, IOS, etc
        /// </summary>
        public PlatformType Platform
        {
            get { return m_platform; }
            set
            {
                if (m_platform != value)
                {
                    m_platform = value;
                    m_changed = true;
                    CheckChanges();
                }
            }
        }

        #region Private Fields

        /// <summary>
        /// ID зарегистрированного игрока - Cборка
        /// </summary>
        private int m_id;
        /// <summary>
        /// ID игрока Xsolla
        /// </summary>
        private int m_mpuId;
        private string m_token;
        private string m_name;
        private State m_currentState;
        private GameState m_currentGameSate;
        private byte m_aofLevel;
        private byte m_famePoints;
        private PlatformType m_platform;

        /// <summary>
        /// Null while nobody is subscribed, which CheckChanges tests before invoking.
        /// </summary>
        private Action<PlayerInfo> m_eventInfoChanged;

        /// <summary>
        /// Set by any setter that stores a different value. Cleared only when CheckChanges raises
        /// the event.
        /// </summary>
        private bool m_changed;
        /// <summary>
        /// Starts true so ordinary property changes report immediately. Clone and CopyDataFrom turn
        /// it off and back on.
        /// </summary>
        private bool m_needCheckChanges = true;

        #endregion

        #endregion
    }
}
