/*
 * Declares the connection vocabulary the socket layer builds on: NetworkState for the lifecycle
 * from None through hosting or connecting to Game, and a host error code. It also has callback
 * delegates for connect, close and reads of text, raw bytes, coded messages or message pieces, the
 * kinds of message framing and encryption, byte codes for parameter types, and ClientEvent,
 * through which a Server reports a ClientInfo.
 */
using System;
using System.Net.Sockets;
using SM_Core;

namespace SM_NetworkCore
{
    public enum NetworkState
    {
        None,
        ServerInitialization,
        ServerActive,
        ClientConnectingToHost,
        ClientActive,
        Game
    }

    public enum HostError
    {
        NetworkConnectionError
    }

    public delegate void ConnectionNotify(ClientInfo ci);

    public delegate void ConnectionClosed(ClientInfo ci);

    public delegate void ConnectionRead(ClientInfo ci, string text);

    public delegate void ConnectionReadBytes(ClientInfo ci, byte[] bytes, int len);

    public delegate void ConnectionReadMessage(ClientInfo ci, uint code, byte[] bytes, int len);

    public delegate void ConnectionReadPartialMessage(ClientInfo ci, uint code, byte[] bytes, int start, int read, int sofar,
                                                      int totallength);

    public enum MessageType
    {
        Unmessaged,
        EndMarker,
        Length,
        CodeAndLength
    }

    public enum EncryptionType
    {
        None,
        ServerKey,
        ServerRSAClientKey
    }

    /// <summary>
    /// As const byte fields these codes are plain bytes, usable directly in switch cases and stream
    /// writes without casts, and the struct never needs an instance.
    /// </summary>
    public struct ParameterType
    {
        public const byte Unparameterised = 0;
        public const byte Int             = 1;
        public const byte Uint            = 2;
        public const byte String          = 3;
        public const byte Byte            = 4;
        public const byte StringArray     = 5;
        public const byte Double          = 6;
        public const byte Long            = 7;
    }

    public delegate bool ClientEvent(Server server, ClientInfo client);
}
