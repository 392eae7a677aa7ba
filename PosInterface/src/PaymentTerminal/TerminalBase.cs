/*
 * Shared base for payment-terminal transports, which implement Send and Disconnect and track
 * replies in RemainingCount against Timer. Failures go through FailWithException, which
 * disconnects, appends any exception message and stack trace, and calls Finish. Finish clears
 * PCPos.IsExecutionInProgress and passes the text to CompletionHandler.OnFinish, so Send must set
 * CompletionHandler before anything can finish.
 */
using System;
using System.Runtime.CompilerServices;
using Common;
using Resources;
using Timing;

namespace PaymentTerminal
{
	internal abstract class TerminalBase
	{
		/// <summary>
		/// Replies still awaited; Send sets it from expectedReplies and lowers it after each reply.
		/// </summary>
		protected int RemainingCount;
		protected PosInterface.ITransactionDoneHandler CompletionHandler;
		protected TransactionTimer Timer;
		
		public abstract void Send(byte[] data, PosInterface.ITransactionDoneHandler handler, int expectedReplies, int replyTimeout, bool noReply, bool keepConnection);

		public abstract void Disconnect();
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected TerminalBase()
		{
			Bootstrap.Initialize();
			Timer = new TransactionTimer();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void FailWithException(Exception exception, string message)
		{
			Disconnect();
			string text = "";
			if (exception != null)
			{
				text = text + LabelResolver.GetString(2340) + exception.Message;
				text = text + LabelResolver.GetString(2386) + exception.StackTrace;
			}
			Finish(message + text);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void FailWith(string message)
		{
			FailWithException(null, message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void Finish(string message)
		{
			PosInterface.PCPos.IsExecutionInProgress = false;
			CompletionHandler.OnFinish(message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected bool CanContinue()
		{
			// On timeout the failure is already reported by the time false comes back, so callers
			// only need to return.
			if (Timer.IsExpired())
			{
				FailWith(LabelResolver.GetString(2440));
				return false;
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsAcceptable(PosInterface.TransactionResult result)
		{
			// True only for error codes 402, 501, 502 and 909; any other code gives false.
			if (result.ErrorCode != 402 && result.ErrorCode != 501 && result.ErrorCode != 502 && result.ErrorCode != 909)
			{
				return false;
			}
			return true;
		}
	}
}
