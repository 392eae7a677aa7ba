/*
 * Callback contract that TcpServer drives for each connection; Clone must be overridden, since the
 * server clones the provider for every accepted client.
 */
using System;

namespace TcpLib
{
    public abstract class TcpServiceProvider : ICloneable
    {
        public abstract void OnAcceptConnection(ConnectionState state);
        public abstract void OnReceiveData(ConnectionState state);
        public abstract void OnDropConnection(ConnectionState state);
        public virtual object Clone()
        {
            throw(new Exception("Not implemented"));
        }
    }
}
