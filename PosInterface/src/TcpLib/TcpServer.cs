/*
 * Accepts TCP clients on a port on every local IPv4 address and hands each one to its own clone of
 * a service provider. The accept callback refuses clients beyond the cap. Otherwise it records a
 * ConnectionState and queues the provider's accept handler on the thread pool, which then arms a
 * zero-byte receive. Each completed receive either closes the connection, when nothing is waiting,
 * or lets the provider read and re-arms. The connection list is guarded by locking the server
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace TcpLib
{
    public class TcpServer
    {
        private int m_Port;
        private Socket m_Listener;
        private TcpServiceProvider m_Provider;
        /// <summary>
        /// Holds the ConnectionState of each live connection; its count is what the cap is checked
        /// against.
        /// </summary>
        private ArrayList m_Connections;
        private int m_MaxConnections;
        private AsyncCallback OnBeginAcceptTcpClient;
        private WaitCallback OnWaitCallbackConnected;
        private AsyncCallback OnBeginReceive;
        public TcpServer(TcpServiceProvider provider, int port)
        {
            // Default cap of 100 concurrent clients, adjustable through MaxConnections.
            m_MaxConnections = 100;
            m_Provider = provider;
            m_Port = port;
            m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream,ProtocolType.Tcp);
            m_Connections = new ArrayList();
            OnBeginAcceptTcpClient = new AsyncCallback(OnAcceptTcpClient);
            OnWaitCallbackConnected = new WaitCallback(OnAcceptTcpWaitCallbackConnected);
            OnBeginReceive = new AsyncCallback(OnReceive);
        }
        public bool Start()
        {
            try
            {
                m_Listener.Bind(new IPEndPoint(IPAddress.Any, m_Port));
                m_Listener.Listen(100);
                // Only one accept is outstanding at a time; each completion re-arms the next.
                m_Listener.BeginAccept(OnBeginAcceptTcpClient, null);

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void OnAcceptTcpClient(IAsyncResult i)
        {
            lock (this)
            {
                // Stop sets the listener to null under the same lock, so a callback completing
                // after Stop returns without accepting.
                if (m_Listener == null) return;
                Socket s = m_Listener.EndAccept(i);
                // With the default cap, a 101st simultaneous client gets a UTF-8 error text and is
                // disconnected.
                if (m_Connections.Count >= m_MaxConnections)
                {
                    String strError = ".شما از تعداد اتصالات مجاز استفاده می کنید";
                    byte[] errorBytes = System.Text.Encoding.UTF8.GetBytes(strError);
                    // A client already gone cannot take the text; it is closed all the same and
                    // the accept below is still re-armed.
                    try
                    {
                        s.Send(errorBytes, 0, errorBytes.Length, SocketFlags.None);
                        s.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException) { }
                    s.Close();
                }
                else
                {
                    ConnectionState state = new ConnectionState();
                    state.WorkingSocket = s;
                    state.WorkingServer = this;
                    // Each connection gets its own provider clone, so provider state is not shared
                    // between connections.
                    state.WorkingProvider = (TcpServiceProvider)m_Provider.Clone();
                    // The receives ask for zero bytes, so this buffer is not filled by them;
                    // incoming data stays in the socket for the provider to read.
                    state.WorkingBuffer = new byte[4];
                    m_Connections.Add(state);
                    // The provider's handler runs on the thread pool, outside the lock, so it does
                    // not delay the next accept.
                    ThreadPool.QueueUserWorkItem(OnWaitCallbackConnected, state);
                }
                m_Listener.BeginAccept(OnBeginAcceptTcpClient, null);
            }
        }

        private void OnAcceptTcpWaitCallbackConnected(object i)
        {
            ConnectionState s = i as ConnectionState;
            try
            {
                s.WorkingProvider.OnAcceptConnection(s);
            }
            catch
            {
            }
            // No receive is armed if the provider has already closed the socket.
            if (s.WorkingSocket.Connected)
                s.WorkingSocket.BeginReceive(s.WorkingBuffer, 0, 0, SocketFlags.None, OnBeginReceive, s);
        }

        private void OnReceive(IAsyncResult i)
        {
            ConnectionState s = (i.AsyncState as ConnectionState);
            // A reset connection, or one Stop has closed, ends the receive with an exception.
            try { s.WorkingSocket.EndReceive(i); }
            catch (Exception) { CloseConnection(s); return; }
            // A zero-byte receive also completes when the peer closes; with nothing waiting to be
            // read, that is taken as the end of the connection.
            if (s.WorkingSocket.Available == 0)
            {
                CloseConnection(s);
            }
            else
            {
                try
                {
                    // Provider exceptions are swallowed so the receive loop for this connection
                    // goes on.
                    s.WorkingProvider.OnReceiveData(s);
                }
                catch
                {
                }

                if (s.WorkingSocket.Connected)
                    s.WorkingSocket.BeginReceive(s.WorkingBuffer, 0, 0, SocketFlags.None, OnBeginReceive, s);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                // Closing the listener makes the pending accept complete, and the null check there
                // then ignores it.
                m_Listener.Close();
                m_Listener = null;
                foreach (Object o in m_Connections)
                {
                    ConnectionState cstate = (o as ConnectionState);
                    try
                    {
                        cstate.WorkingProvider.OnDropConnection(cstate);
                    }
                    catch
                    {
                    }
                    try { cstate.WorkingSocket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                    cstate.WorkingSocket.Close();
                }
                m_Connections.Clear();
            }
        }

        internal void CloseConnection(ConnectionState i)
        {
            lock (this)
            {
                // The provider is told of each connection that ends, once: one Stop has already
                // dropped is no longer tracked.
                if (m_Connections.Contains(i))
                    try { i.WorkingProvider.OnDropConnection(i); } catch { }
                try { i.WorkingSocket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                i.WorkingSocket.Close();
                if (m_Connections.Contains(i)) m_Connections.Remove(i);
            }
        }


        /// <summary>
        /// Checked only when a client is accepted; lowering it does not drop existing connections.
        /// </summary>
        public int MaxConnections
        {
            get
            {
                return m_MaxConnections;
            }
            set
            {
                m_MaxConnections = value;
            }
        }

        public int CurrentConnections
        {
            get
            {
                lock(this){
                return m_Connections.Count;
                }
            }
        }

    }
}
