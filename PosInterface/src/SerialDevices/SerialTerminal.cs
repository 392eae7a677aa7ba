/*
 * Sends one request over a serial port (8 data bits, no parity, one stop bit) and blocks while
 * reading replies until the expected number arrive, a failure is reported or the timer runs out.
 * Each parsed reply is handed to a background SerialReplyWorker, which calls OnTransactionDone
 * and, for the last expected or an acceptable reply, Finish. The reply budget is replyTimeout
 * times the replies still expected and is restarted after every reply.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using PaymentTerminal;
using PosInterface;
using PosClient;
using Common;
using Resources;

namespace SerialDevices
{
	internal class SerialTerminal : TerminalBase
	{
		private int baudRate;
		private string portName;
		private SerialPort port;
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SerialTerminal(int baudRate, string portName)
		{
			Bootstrap.Initialize();
			this.baudRate = baudRate;
			this.portName = portName;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Send(byte[] data, ITransactionDoneHandler handler, int expectedReplies, int replyTimeout, bool noReply, bool keepConnection)
		{
			var context = new SerialRequestContext();
			context.Owner = this;
			context.handler = handler;
			PCPos.IsExecutionInProgress = true;
			CompletionHandler = context.handler;
			RemainingCount = expectedReplies;
			// Total budget for all replies, e.g. replyTimeout 5000 and expectedReplies 3 give
			// 15000 ms.
			Timer.TimeoutMs = replyTimeout * RemainingCount;
			Timer.Start();
			try
			{
				// Closes a port left open by an earlier Send before a new SerialPort is made.
				Disconnect();
				port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
				if (!port.IsOpen)
				{
					port.Open();
				}
			}
			catch (Exception ex)
			{
				FailWithException(ex, LabelResolver.GetString(2544));
				return;
			}
			if (!CanContinue())
			{
				return;
			}
			try
			{
				// The write and read timeouts take the value of Timer.RemainingMilliseconds(), cast to int.
				port.WriteTimeout = (int)Timer.RemainingMilliseconds();
				port.Write(data, 0, data.Length);
			}
			catch (Exception ex)
			{
				FailWithException(ex, LabelResolver.GetString(2600));
				return;
			}
			if (!CanContinue())
			{
				return;
			}
			// Each pass collects one reply; a zero expectedReplies skips reading and only closes
			// the port.
			while (RemainingCount != 0)
			{
				var buffer = new byte[1000];
				int received = 0;
				TransactionResult result = null;
				bool valid = true;
				bool failed = false;
				// Reading for this reply stops once a response parses, the data proves invalid,
				// 1000 bytes are held or the timer expires.
				while (result == null & valid && received < 1000 && !failed && !Timer.IsExpired())
				{
					try
				{
				var state = new SerialReadState();
				state.Context = context;
				port.ReadTimeout = (int)Timer.RemainingMilliseconds();
				state.cnt = port.BytesToRead;
				if (state.cnt > 0)
				{
					// Only what fits in the buffer is read, and only the bytes Read returns count.
					received += port.Read(buffer, received, Math.Min(state.cnt, 1000 - received));
				}
				else
				{
					// Nothing waiting: poll again after 10 ms, and continue re-tests the timer.
					Thread.Sleep(10);
					continue;
				}
				// The parser is given every byte read so far for this reply, not just the latest
				// chunk.
				if (PosMessageCodec.TryParseResponse(buffer, received, out valid, out result))
				{
					var worker = new SerialReplyWorker();
					worker.State = state;
					// The worker gets the count before this reply is subtracted, so 1 means this
					// is the last expected reply.
					worker.State.cnt = RemainingCount;
					worker.res = result.Clone();
					var thread = new System.Threading.Thread(new ThreadStart(worker.Run));
					thread.IsBackground = true;
					thread.Start();
					// An acceptable reply ends the exchange: the worker finishes it.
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
				// E.g. 3 expected: after the first reply 2 remain and the budget becomes 2 ×
				// replyTimeout; an acceptable reply set it to 1, so it drops to 0 and the loop
				// ends.
				RemainingCount--;
				Timer.Stop();
				Timer.TimeoutMs = RemainingCount * replyTimeout;
				Timer.Start();
				// Checks run in this order: invalid data, no bytes at all, then bytes that never
				// formed a response before the timer or buffer ran out.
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
			// Only the port is closed here; the success Finish comes from the worker thread.
			Disconnect();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Disconnect()
		{
			if (port != null)
			{
				if (port.IsOpen)
				{
					port.Close();
				}
			}
		}
		
        /// <summary>
        /// Carries the terminal and the handler to the reply worker.
        /// </summary>
        private sealed class SerialRequestContext
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public SerialRequestContext()
			{
				Bootstrap.Initialize();
			}
			
            public SerialTerminal Owner;
            public ITransactionDoneHandler handler;
        }
        private sealed class SerialReplyWorker
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public SerialReplyWorker()
			{
				Bootstrap.Initialize();
			}
			
			/// <summary>
			/// Runs on a background thread: reports the reply, then finishes the transaction if it
			/// was the last expected one or an acceptable one.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void Run()
			{
				State.Context.handler.OnTransactionDone(res);
				if (State.cnt == 1 || State.Context.Owner.IsAcceptable(res))
				{
					State.Context.Owner.Finish(LabelResolver.GetString(3024));
				}
			}
			
            public TransactionResult res;
            public SerialTerminal.SerialReadState State;
        }
        /// <summary>
        /// cnt first holds the bytes waiting on the port, then is overwritten with RemainingCount
        /// before the worker runs.
        /// </summary>
        private sealed class SerialReadState
        {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public SerialReadState()
			{
				Bootstrap.Initialize();
			}
			
            public SerialTerminal.SerialRequestContext Context;
            public int cnt;
        }
	}
}
