/*
 * Carries one LAN payment exchange with the terminal, running on the thread SendViaLAN starts.
 * SendRequest connects to the terminal's address and port, sends the framed request and closes
 * that connection. It then listens on the same port number on all local addresses, accepts a
 * connection from the terminal's address and reads the reply through SocketListener into
 * SendInfo.SetResult. Failures become an error result through SendInfo.SetErrorMsg, and
 * StopListening, called from SendData, closes the sockets it holds.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;

namespace PosInterface.SocketManager
{
    internal class SocketTerminal
    {
        /// <summary>
        /// Set by SendViaLAN; reply parsing uses SendInfo's own TranType.
        /// </summary>
        public Enums.TransactionType TerminalTranType;
        /// <summary>
        /// Reader for the reply connection; StopListening closes its socket.
        /// </summary>
        SocketListener ObjSender;
        /// <summary>
        /// Outgoing connection for the request, null once StopConnecting closes it.
        /// </summary>
        private Socket ObjSocket;
        /// <summary>
        /// Listening socket that accepts the terminal's reply connection.
        /// </summary>
        private Socket ObjSocketListener;
        private Socket m_socWorker;
        /// <summary>
        /// Address the reply connection must come from; set by SendRequest.
        /// </summary>
        private IPAddress TerminalIp;
        //دریافت داده
        public void SendRequest(IPAddress Ip, int Port,byte[] Data)
        {
            // Blocks through connect, send and the whole reply read. The outgoing connection is
            // closed before listening starts, so the reply comes over a new inbound connection on
            // the same port number.
            try
            {
                 TerminalIp = Ip;
                 Connect(Ip, Port);

                if(ObjSocket!=null && ObjSocket.Connected)
                {
                    ObjSocket.Send(Data);

                    ///قطع ارتباط
                    StopConnecting();

                    ///دریافت داده
                    StartListening(Port);
                }
             
            }
            catch (Exception ex)
            {
                // Errors from connecting, sending or receiving end the sender's wait with this
                // message.
                SendInfo.SetErrorMsg(ex.Message);
            }
        }

        /// <summary>
        ///  برقراری ارتباط تی سی پی با پورت پورت
        /// </summary>
        /// <param name="Ip"></param>
        /// <param name="Port"></param>
        private void Connect(IPAddress Ip, int Port)
        {
            // Keeps a socket that is still connected; otherwise opens a new IPv4 TCP connection
            // with 60000 ms send and receive timeouts. Any failure is replaced by an exception
            // with one fixed message.
            try
            {
                if (ObjSocket != null && ObjSocket.Connected)
                    return;
                // Round-trips the port through its decimal text, which gives the same number; a
                // port outside 0–65535 makes IPEndPoint throw and ends in the fixed message.
                int iPortNumber = System.Convert.ToInt32(Port.ToString(), 10);
                
                IPEndPoint EndPoint = new IPEndPoint(Ip, iPortNumber);
                
                ObjSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                
                ObjSocket.ReceiveBufferSize = Int32.MaxValue;
                ObjSocket.SendBufferSize = Int32.MaxValue;
                ObjSocket.SendTimeout = 60000;
                ObjSocket.ReceiveTimeout = 60000;
              
                ///برقراری ارتباط
                ObjSocket.Connect(EndPoint);

            }
            catch (Exception )
            {
                throw new Exception("برقراری ارتباط نا موفق"); 
            }
        }

        /// <summary>
        /// قطع ارتباط تی سی پی با پورت پورت
        /// </summary>
        private void StopConnecting()
        {
            // Shuts down both directions, disconnects and closes, then clears the field so a later
            // Connect opens a fresh socket.
            try
            {
                if (ObjSocket != null)
                {
                    ObjSocket.Shutdown(SocketShutdown.Both);
                    ObjSocket.Disconnect(true);
                    ObjSocket.Close();
                    ObjSocket = null;
                }
            }
            catch (Exception)
            {
                throw new Exception("برقراری ارتباط نا موفق");  
            }
        }
        /// <summary>
        /// Reads the reply on the outgoing socket itself, with event handlers attached; it does
        /// nothing when there is no socket or a reader already exists.
        /// </summary>
        private void ReadyForRecieve()
        {
            if (ObjSocket == null)
                return;
            else if( ObjSender != null)
                 return ;           

            ObjSender = new SocketListener();
            ObjSender.DisConnected += new DisconnectDel(ObjSender_DisConnected);
            ObjSender.MessageRecieved += new MsgRecieveDel(ObjSender_MessageRecieved);
            ObjSender.StartRecieving(ObjSocket);
        }
        /// <summary>
        /// Binds to every local address on the given port, which is the terminal's port number,
        /// with a backlog of one.
        /// </summary>
        public void StartListening(int port)
        {
            IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, port);   

            ObjSocketListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
           
            try
            {
                ObjSocketListener.Bind(ipLocal);

                ObjSocketListener.Listen(1);

                ObjSocketListener.ReceiveTimeout= 60000;

                Socket ObjSocketListenerT = ObjSocketListener.Accept();
                // Connections from any other address are closed and the next is awaited, so the
                // loop ends only with the terminal's connection or an exception.
                while (!IsFromTerminal(ObjSocketListenerT))
                {
                    ObjSocketListenerT.Close();
                    ObjSocketListenerT = ObjSocketListener.Accept();
                }

                // StartRecieving blocks until SetResult is done; no events are attached here
                // because the reader calls SetResult directly.
                ObjSender = new SocketListener();
                ObjSender.StartRecieving(ObjSocketListenerT);
            }
            catch ( Exception)
            {
                // Bind, accept and read failures all surface under one fixed message.
                throw new Exception("دریافت داده ناموفق"); 
            }
        }

        /// <summary>
        /// Compares only the remote address, not its port; with no terminal address every
        /// connection is accepted.
        /// </summary>
        private bool IsFromTerminal(Socket socket)
        {
            if (TerminalIp == null)
                return true;
            IPEndPoint remote = socket.RemoteEndPoint as IPEndPoint;
            return remote != null && remote.Address.Equals(TerminalIp);
        }

        /// <summary>
        /// Asynchronous-accept callback that starts an event-wired reader on the accepted socket.
        /// It returns quietly once the listener is gone and swallows every exception.
        /// </summary>
        void OnClientConnection(IAsyncResult asyn)
        {
            try
            {
                if (ObjSocketListener == null)
                    return;

                  m_socWorker =ObjSocketListener.EndAccept(asyn);

                ObjSender = new SocketListener();

                ObjSender.MessageRecieved += new MsgRecieveDel(ObjSender_MessageRecieved);
                ObjSender.DisConnected += new DisconnectDel(ObjSender_DisConnected);

                ObjSender.StartRecieving(m_socWorker);

            }
            catch (ObjectDisposedException)
            {}
            catch (Exception )
            {}
        }

        /// <summary>
        /// Closes the reply reader, the listener and any outgoing socket, which makes a thread
        /// blocked in Accept or Receive fail and unwind.
        /// </summary>
        public void StopListening()
        {
            try
            {
                if (ObjSender != null)
                    ObjSender.StopListening();
                if (ObjSocketListener != null)
                {
                    ObjSocketListener.Close();
                    ObjSocketListener = null;
                }
                if (ObjSocket != null)
                {
                    ObjSocket.Close();
                    ObjSocket = null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Forwards chunks from SocketListener's callback path; SetResult's return value is not
        /// used here.
        /// </summary>
        void ObjSender_MessageRecieved(byte[] Data,int Len)
        {
            SendInfo.SetResult(Data,Len);
        }

        /// <summary>
        /// A disconnect needs no action; the send side ends by result or timeout.
        /// </summary>
        void ObjSender_DisConnected(Socket socket)
        {
        }
    }
}
