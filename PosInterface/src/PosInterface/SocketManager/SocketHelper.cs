/*
 * Delegate types for callbacks raised when a socket connects, disconnects or delivers received
 * bytes.
 */
using System;

namespace PosInterface.SocketManager
{
    internal delegate void ConnectDel(System.Net.Sockets.Socket socket);
    internal delegate void DisconnectDel(System.Net.Sockets.Socket socket);
    internal delegate void MsgRecieveDel(Byte[] Message, int MessageLen);
}
