/*
 * Sends one request to a terminal at a literal IPv4 address and port, then collects replies in one
 * of two ways. With keepConnection false the outgoing connection is closed and a listener on the
 * same port number waits for the terminal to connect back, accepting only connections from the
 * request's address, one connection per reply; otherwise replies are read on the same connection.
 * Each parsed reply goes to a background worker that reports it and, for the last expected or an
 * acceptable reply, calls Finish and closes the listener or client socket. The reply budget is
 * replyTimeout times the replies still expected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using PaymentTerminal;
using PosInterface;
using PosClient;
using Common;
using Resources;

namespace TcpDevices
{
	internal class TcpTerminal : TerminalBase
	{
		private int port;
		private string host;
		private Socket clientSocket;
		private Socket listenerSocket;
		private Socket replySocket;
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public TcpTerminal(string host, int port)
		{
			Bootstrap.Initialize();
			this.host = host;
			this.port = port;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Send(byte[] data, ITransactionDoneHandler handler, int expectedReplies, int replyTimeout, bool noReply, bool keepConnection)
		{
			var context = new TcpRequestContext();
			context.Owner = this;
			context.handler = handler;
			// Fixed 20000 ms limits for connecting and for each send call, separate from the reply
			// budget.
			int connectTimeout = 20000;
			int sendTimeout = 20000;
			PCPos.IsExecutionInProgress = true;
			if (noReply)
			{
				// No reply wanted: the count becomes zero, and both branches then finish right
				// after sending.
				expectedReplies = 0;
			}
			CompletionHandler = context.handler;
			RemainingCount = expectedReplies;
			// Set here but started only after sending, so connect and send time is not charged;
			// e.g. 4 replies × 3000 ms = 12000 ms.
			Timer.TimeoutMs = replyTimeout * RemainingCount;
			IPAddress address;
			IPEndPoint endPoint;
			try
			{
				// IPAddress.Parse takes a literal address and does no name lookup, so a host name
				// fails here.
				address = IPAddress.Parse(host);
				endPoint = new IPEndPoint(address, port);
				clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			}
			catch (Exception ex)
			{
				FailWithException(ex, LabelResolver.GetString(2870));
				return;
			}
			clientSocket.ReceiveBufferSize = int.MaxValue;
			clientSocket.SendBufferSize = int.MaxValue;
			// A timeout and a refused or failed connection both give false and the same message.
			if (!ConnectWithTimeout(clientSocket, endPoint, connectTimeout))
			{
				FailWith(LabelResolver.GetString(2956));
				return;
			}
			try
			{
				int sent = 0;
				clientSocket.SendTimeout = sendTimeout;
				// Send may take fewer bytes than offered, so the offset advances until the whole
				// request is out.
				while (sent < data.Length)
				{
					sent += clientSocket.Send(data, sent, data.Length - sent, SocketFlags.None);
				}
			}
			catch (Exception ex)
			{
				// A reset connection cannot be disconnected; it is closed and the failure reported all the same.
				try { clientSocket.Disconnect(false); } catch (Exception) { }
				clientSocket.Close();
				FailWithException(ex, LabelResolver.GetString(2600));
				return;
			}
			// Call-back mode: the terminal opens a new connection to deliver each reply.
			if (!keepConnection)
			{
				IPEndPoint listenEndPoint;
				try
				{
					clientSocket.Disconnect(false);
					clientSocket.Close();
				}
				catch (Exception ex)
				{
					FailWithException(ex, "");
					return;
				}
				// With no reply expected the exchange ends here, reported through FailWith with
				// the same resource string the workers pass to Finish.
				if (expectedReplies <= 0)
				{
					FailWith(LabelResolver.GetString(3024));
					return;
				}
				Timer.Start();
				if (!CanContinue())
				{
					return;
				}
				try
				{
					// Binds every local interface on the same port number as the terminal's, with
					// a backlog of one pending connection.
					listenEndPoint = new IPEndPoint(IPAddress.Any, port);
					listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					listenerSocket.Bind(listenEndPoint);
					listenerSocket.Listen(1);
				}
				catch (Exception ex)
				{
					FailWithException(ex, LabelResolver.GetString(3052));
					return;
				}
				if (!CanContinue())
				{
					return;
				}
				while (RemainingCount > 0)
				{
					// Each reply comes on its own connection, so the previous one is closed before
					// waiting for the next.
					if (replySocket != null)
					{
						replySocket.Close();
					}
					replySocket = AcceptWithTimeout(listenerSocket, (int)Timer.RemainingMilliseconds());
					// Connections from any other address are closed and waiting resumes with the
					// time left; once the timer has expired the search gives up with null.
					while (replySocket != null && !IsFromAddress(replySocket, address))
					{
						replySocket.Close();
						replySocket = Timer.IsExpired() ? null : AcceptWithTimeout(listenerSocket, (int)Timer.RemainingMilliseconds());
					}
					// Null covers both an accept timeout and no connection from the terminal's
					// address in time.
					if (replySocket == null)
					{
						FailWith(LabelResolver.GetString(3110));
						return;
					}
					var buffer = new byte[1000];
					int received = 0;
					TransactionResult result = null;
					bool valid = true;
					bool failed = false;
					while (result == null & valid && received < 1000 && !failed && !Timer.IsExpired())
					{
						try
						{
							replySocket.ReceiveTimeout = (int)Timer.RemainingMilliseconds();
							// Appends at the current offset, so one reply may arrive over several
							// receives within the 1000-byte buffer.
							received += replySocket.Receive(buffer, received, 1000 - received, SocketFlags.None);
							if (PosMessageCodec.TryParseResponse(buffer, received, out valid, out result))
							{
								var worker = new TcpReplyWorker();
								worker.Context = context;
								// Count before this reply is subtracted; 1 tells the worker this
								// is the last expected reply.
								worker.cnt = RemainingCount;
								worker.res = result.Clone();
								var thread = new System.Threading.Thread(new ThreadStart(worker.Run));
								thread.IsBackground = true;
								thread.Start();
								// An acceptable reply ends the exchange: the worker finishes it and
								// closes the socket, so no further reply is awaited here.
								if (IsAcceptable(result)) RemainingCount = 1;
								break;
							}
						}
						catch (Exception ex)
						{
							failed = true;
							FailWithException(ex, LabelResolver.GetString(2646));
							return;
						}
					}
					// E.g. 2 expected: after the first reply 1 remains and the budget becomes 1 ×
					// replyTimeout; an acceptable reply forced it to 1, so it reaches 0 and the
					// loop ends.
					RemainingCount--;
					Timer.Stop();
					Timer.TimeoutMs = RemainingCount * replyTimeout;
					Timer.Start();
					// Checked in order: invalid data, no bytes at all, then bytes that never
					// formed a response.
					if (!valid)
					{
						FailWith(LabelResolver.GetString(2686));
						return;
					}
					if (received == 0)
					{
						FailWith(LabelResolver.GetString(2760));
						return;
					}
					if (result == null)
					{
						FailWith(LabelResolver.GetString(2810));
						return;
					}
				}
				// Closes the listener, client and last reply socket; the success Finish comes from
				// the worker thread.
				Disconnect();
			}
			else
			{
				// Same-connection mode: the client socket stays open and carries the replies.
				if (expectedReplies <= 0)
				{
					FailWith(LabelResolver.GetString(3024));
					return;
				}
				Timer.Start();
				if (!CanContinue())
				{
					return;
				}
				while (RemainingCount > 0)
				{
					var buffer = new byte[1000];
					int received = 0;
					TransactionResult result = null;
					bool valid = true;
					bool failed = false;
					while (result == null & valid && received < 1000 && !failed && !Timer.IsExpired())
					{
						try
						{
							// Each receive waits at most the time left in the reply budget.
							clientSocket.ReceiveTimeout = (int)Timer.RemainingMilliseconds();
							received += clientSocket.Receive(buffer, received, 1000 - received, SocketFlags.None);
							if (PosMessageCodec.TryParseResponse(buffer, received, out valid, out result))
							{
								var worker = new TcpDirectReplyWorker();
								worker.Context = context;
								worker.cnt = RemainingCount;
								worker.res = result.Clone();
								var thread = new System.Threading.Thread(new ThreadStart(worker.Run));
								thread.IsBackground = true;
								thread.Start();
								// An acceptable reply ends the exchange: the worker finishes it and
								// closes the socket, so no further reply is awaited here.
								if (IsAcceptable(result)) RemainingCount = 1;
								break;
							}
						}
						catch (Exception ex)
						{
							failed = true;
							FailWithException(ex, LabelResolver.GetString(2646));
							return;
						}
					}
					RemainingCount--;
					Timer.Stop();
					Timer.TimeoutMs = RemainingCount * replyTimeout;
					Timer.Start();
					if (!valid)
					{
						FailWith(LabelResolver.GetString(2686));
						return;
					}
					if (received == 0)
					{
						FailWith(LabelResolver.GetString(2760));
						return;
					}
					if (result == null)
					{
						FailWith(LabelResolver.GetString(2810));
						return;
					}
				}
				Disconnect();
			}
		}

		/// <summary>
		/// Closes whichever of the three sockets have been created; ones never created are skipped.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Disconnect()
		{
			if (listenerSocket != null)
			{
				listenerSocket.Close();
			}
			if (clientSocket != null)
			{
				clientSocket.Close();
			}
			if (replySocket != null)
			{
				replySocket.Close();
			}
		}

		/// <summary>
		/// False when the remote endpoint is not an IP endpoint, differs from the expected address,
		/// or cannot be read.
		/// </summary>
		private static bool IsFromAddress(Socket socket, IPAddress expected)
		{
			try
			{
				var remote = socket.RemoteEndPoint as IPEndPoint;
				return remote != null && remote.Address.Equals(expected);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Starts an asynchronous accept and waits for the callback's signal; returns the accepted
		/// socket, or null on timeout or when EndAccept threw.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Socket AcceptWithTimeout(Socket listener, int timeout)
		{
			var waiter = new AcceptWaiter();
			waiter.waitHandle = new System.Threading.ManualResetEvent(false);
			waiter.connectedSocket = null;
			listener.BeginAccept(waiter.OnAccepted, listener);
			if (waiter.waitHandle.WaitOne(TimeSpan.FromMilliseconds((double)timeout), false))
			{
				if (waiter.connectedSocket != null)
				{
					return waiter.connectedSocket;
				}
				return null;
			}
			return null;
		}

		/// <summary>
		/// True only if the connect callback signals within the timeout and EndConnect succeeded.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool ConnectWithTimeout(Socket socket, IPEndPoint endPoint, int timeout)
		{
			var waiter = new ConnectWaiter();
			waiter.waitHandle = new System.Threading.ManualResetEvent(false);
			waiter.connected = false;
			socket.BeginConnect(endPoint, waiter.OnConnected, socket);
			if (waiter.waitHandle.WaitOne(TimeSpan.FromMilliseconds((double)timeout), false))
			{
				return waiter.connected;
			}
			return false;
		}
		
        private sealed class TcpRequestContext
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public TcpRequestContext()
			{
				Bootstrap.Initialize();
			}
			
            public TcpTerminal Owner;
            public ITransactionDoneHandler handler;
        }
        /// <summary>
        /// Reply worker for call-back mode; on the final or an acceptable reply it finishes and
        /// closes the listener.
        /// </summary>
        private sealed class TcpReplyWorker
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public TcpReplyWorker()
			{
				Bootstrap.Initialize();
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void Run()
			{
				Context.handler.OnTransactionDone(res);
				if (cnt == 1 || Context.Owner.IsAcceptable(res))
				{
					Context.Owner.Finish(LabelResolver.GetString(3024));
					Context.Owner.listenerSocket.Close();
				}
			}
			
            public TransactionResult res;
            public int cnt;
            public TcpTerminal.TcpRequestContext Context;
        }
        /// <summary>
        /// Reply worker for same-connection mode; on the final or an acceptable reply it finishes
        /// and closes the client socket.
        /// </summary>
        private sealed class TcpDirectReplyWorker
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public TcpDirectReplyWorker()
			{
				Bootstrap.Initialize();
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void Run()
			{
				Context.handler.OnTransactionDone(res);
				if (cnt == 1 || Context.Owner.IsAcceptable(res))
				{
					Context.Owner.Finish(LabelResolver.GetString(3024));
					Context.Owner.clientSocket.Close();
				}
			}
			
            public TransactionResult res;
            public int cnt;
            public TcpTerminal.TcpRequestContext Context;
        }
        /// <summary>
        /// connectedSocket stays null if EndAccept throws; the event is set in every case so the
        /// waiting call wakes at once.
        /// </summary>
        private sealed class AcceptWaiter
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public AcceptWaiter()
			{
				Bootstrap.Initialize();
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void OnAccepted(IAsyncResult result)
			{
				try
				{
					var socket = (result.AsyncState as Socket);
					connectedSocket = socket.EndAccept(result);
				}
				catch (Exception)
				{
				}
				finally
				{
					waitHandle.Set();
				}
			}
			
            public Socket connectedSocket;
            public ManualResetEvent waitHandle;
        }
        private sealed class ConnectWaiter
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public ConnectWaiter()
			{
				Bootstrap.Initialize();
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void OnConnected(IAsyncResult result)
			{
				try
				{
					var socket = (result.AsyncState as Socket);
					socket.EndConnect(result);
					connected = true;
					// After a successful connect the callback pauses 200 ms before signalling, so
					// ConnectWithTimeout returns no sooner than that.
					System.Threading.Thread.Sleep(200);
				}
				catch (Exception)
				{
					connected = false;
				}
				finally
				{
					waitHandle.Set();
				}
			}
			
            public bool connected;
            public ManualResetEvent waitHandle;
        }
	}
}
