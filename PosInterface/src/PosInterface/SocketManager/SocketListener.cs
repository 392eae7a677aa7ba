/*
 * Reads a reply from a connected socket and hands each chunk to SendInfo.SetResult; the same file
 * also defines CsTimer, the millisecond timeout the send methods poll. StartRecieving blocks on
 * synchronous Receive calls, each allowed 60000 ms, and keeps reading while SetResult asks for
 * more. A receive failure is rethrown to the caller, which SocketTerminal turns into an error
 * result. The events and OnDataReceived form a callback route that delivers chunks to subscribers.
 */
using System;
using System.Net.Sockets;

namespace PosInterface.SocketManager
{
    internal class SocketListener
    {
        /// <summary>
        /// Largest chunk one Receive can return; a longer reply arrives over several reads.
        /// </summary>
        private const int BufferLength = 10000;
        byte[] dataBuffer;
        byte[] RecieveBuffer;
        int RecievedLen;
        AsyncCallback WorkerCallBack;
        Socket WorkerSocket;

        /// <summary>
        /// Raised only from the callback path, not from the synchronous read loop.
        /// </summary>
        public event MsgRecieveDel MessageRecieved;
        public event DisconnectDel DisConnected;
        /// <summary>
        /// شروع به دریافت داده
        /// </summary>
        public void StartRecieving(Socket socket)
        {
            // Keeps the socket so StopListening can close it, then blocks until SetResult is done
            // or a read fails.
            WorkerSocket = socket;
            WaitForReceiveData(socket);
        }

        ///// <summary>
        ///// قطع کردن شروع به دریافت داده
        ///// </summary>
        public void StopListening()
        {
            // Closing the socket from another thread makes a Receive blocked in WaitForReceiveData
            // throw, which ends that loop.
            if (WorkerSocket != null)
            {
                WorkerSocket.Close();
                WorkerSocket = null;
            }
        }

        /// <summary>
        /// انتظار برای دریافت داده
        /// </summary>
        /// <param name="socket"></param>
        private void WaitForReceiveData(Socket socket)
        {
            // A read that waits 60000 ms without data throws SocketException, which is rethrown.
            // Every read reuses dataBuffer; SetResult turns the bytes into text before returning,
            // so the next read may overwrite them.
            try
            {
                if (socket != null)
                {
                    dataBuffer = new byte[BufferLength];
                    socket.ReceiveTimeout = 60000;
                    int bytesRead = socket.Receive(dataBuffer, 0
                        , dataBuffer.Length, SocketFlags.None);
                    if (bytesRead > 0)
                    {
                        RecieveBuffer = dataBuffer;
                        RecievedLen = bytesRead;

                        // Keeps reading while SetResult returns true, that is while the reply is
                        // still incomplete.
                        while (SendInfo.SetResult(RecieveBuffer, RecievedLen) && socket != null)
                        {
                            RecieveBuffer = null;
                            bytesRead = socket.Receive(dataBuffer, 0,
                                                    dataBuffer.Length, SocketFlags.None);
                            if (bytesRead > 0)
                            {
                                RecieveBuffer = dataBuffer;
                                RecievedLen = bytesRead;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Callback for an asynchronous receive whose state is the socket. Zero bytes means the
        /// peer closed and raises DisConnected; otherwise it runs the synchronous read loop on
        /// WorkerSocket and then raises MessageRecieved. Every exception is swallowed.
        /// </summary>
        private void OnDataReceived(IAsyncResult Async)
        {
            try
            {
                Socket currentSocket = (Socket)Async.AsyncState;

                if (currentSocket == null || !currentSocket.Connected)
                    return;
                int bytesRead = currentSocket.EndReceive(Async);
                if (bytesRead == 0)
                {
                    OnDisConnection(currentSocket);
                    return;
                }

                if (dataBuffer != null)
                {
                    RecieveBuffer = dataBuffer;
                    RecievedLen = bytesRead;

                    WaitForReceiveData(WorkerSocket);

                    ReturnMessage(RecieveBuffer, RecievedLen);
                }
            }
            catch (Exception)
            {}
        }
        private void ReturnMessage(byte[] str,int strLen)
        {
            if (MessageRecieved != null)
                MessageRecieved(str,strLen);
        }
        private void OnDisConnection(Socket socket)
        {
            if (DisConnected != null)
                DisConnected(socket);
        }
    }
}

namespace PosInterface
{
    /// <summary>
    /// Wall-clock stopwatch in milliseconds polled by the send loops; it reports a timeout only
    /// while started.
    /// </summary>
    public class CsTimer
    {
	    private long _objTimeOut;
	    private DateTime _objTime;
	    private bool _BStarted;
	
	    public long TimeOut
	    {
		    get { return _objTimeOut; }
		    set { _objTimeOut = value; }
	    }
	
        /// <summary>
        /// The timeout is in milliseconds; the send methods pass 60000.
        /// </summary>
        public CsTimer(long timeout)
	    {
		    _objTimeOut = timeout;
		    _BStarted = false;
	    }
	
	    /// <summary>
	    /// روشن کردن تایمر
	    /// </summary>
	    public void Start()
	    {
		    // Restarts the count from now each time it is called.
		    _BStarted = true;
		    _objTime = DateTime.Now;
	    }
	
	    /// <summary>
	    /// خاموش کردن تایمر
	    /// </summary>
	    public void Stop()
	    {
		    _BStarted = false;
	    }
	
	    /// <summary>
	    /// بررسی زمان پاسخگوئی
	    /// </summary>
	    /// <returns></returns>
	    public Boolean isTimeOut()
	    {
		    // Strictly greater, so with 60000 it turns true at 60001 ms; before Start or after
		    // Stop it is false.
		    if (_BStarted)
		    {
                long elapsed = ElapsedTime();
			    return (elapsed > _objTimeOut);
		    }
		
		    return false;
	    }
	
	    /// <summary>
	    /// فعال بودن شده یا نه 
	    /// </summary>
	    /// <returns></returns>
	    public Boolean isActive()
	    {
            return _BStarted;
        }
	
	    /// <summary>
	    /// بازگرداندن زمان گذشته
	    /// </summary>
	    /// <returns></returns>
	    long ElapsedTime()
	    {
            // Integer division by 10000 ticks per millisecond truncates, so 1.9 ms counts as 1.
            return (DateTime.Now - _objTime).Ticks / TimeSpan.TicksPerMillisecond;
	    }
    }
}
