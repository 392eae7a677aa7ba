/*
 * Exposes to COM a payment-terminal client that sends requests over a TCP or serial channel and
 * collects the results. InitLAN or InitSerial must run first to set the channel. Each DoASync
 * method starts a background thread that checks the shared busy flag and the channel, clears
 * pending state, builds a request with PosMessageCodec and hands it to channel.Send. The DoSync
 * methods pass this object as the handler, collect OnTransactionDone results in _responses and
 * block on a wait handle until OnFinish signals it. ListenPos separately starts a TCP server on
 * the next port.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using TcpLib;
using PaymentTerminal;
using TcpDevices;
using PosClient;
using Resources;
using SerialDevices;
using System.Threading;


namespace PosInterface
{
    /// <summary>
    /// AutoDual gives COM clients a dual interface generated from the public members, so COM
    /// callers can reach every public method and property.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PCPos : ITransactionDoneHandler
        
    {
        private TcpServer _tcpServer;
        private int _portNumber;
        private EchoServiceProvider _provider;
        /// <summary>
        /// Starts signalled; each synchronous call resets it before launching work, and OnFinish
        /// sets it again.
        /// </summary>
        private ManualResetEvent _waitHandle = new ManualResetEvent(true);
        /// <summary>
        /// Filled by OnTransactionDone and cleared before each run; the synchronous methods return
        /// only its first entry.
        /// </summary>
        private List<TransactionResult> _responses = new List<TransactionResult>();
        private String strFinishMessage;
        private TerminalBase channel;

        /// <summary>
        /// Milliseconds passed to channel.Send; it changes only through TimeOutPerTransaction,
        /// which accepts values strictly between 60000 and 300000.
        /// </summary>
        private int timeOutPerTransaction = 120000; //120 sec
        private bool disablePosResponse = false;
        private bool responseConnectionMode = false;

        /// <summary>
        /// Static, so one busy flag is shared by every instance; each worker thread refuses to run
        /// while it is true, and Stop clears it.
        /// </summary>
        public static bool IsExecutionInProgress = false;

        /// <summary>
        /// Holds only the most recently started worker, which is the one Stop aborts.
        /// </summary>
        private Thread execThread;

        public PCPos(int portNumber)
        {
            _portNumber = portNumber;
        }

        public void InitLAN(String destinationIp) {
            // Replaces any channel set earlier; the terminal is reached on the port given to the
            // constructor.
            channel = new TcpTerminal(destinationIp, _portNumber);
        } 

        public void ListenPos(ITransactionDoneHandler handler)
        {
            _provider = new EchoServiceProvider(handler);
            // The listener uses the port after the constructor's port, so both must be free: port
            // 8000 sends to 8000 and listens on 8001.
            _tcpServer = new TcpServer(_provider, _portNumber + 1);
            _tcpServer.Start();
        }

        public void InitSerial(String serialPortName, int baudRate)
        {
            channel = new SerialTerminal(baudRate, serialPortName);
        }

        /// <summary>
        /// Synchronized Payment Procedure.
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <returns></returns>
        public PaymentResult DoSyncPayment(String PaymentAmount, String Tashim, String InvoiceNumber, DateTime Date)
        {
            // Reset must happen before the worker starts: if it came after, an OnFinish that had
            // already run would be cleared and WaitOne would block for ever. The wait has no
            // timeout, so it ends only when OnFinish is called; each early return in the worker
            // calls it.
            _waitHandle.Reset();   
            DoASyncPayment(PaymentAmount, Tashim, InvoiceNumber, Date, this);
            _waitHandle.WaitOne();

            // An empty list means the run ended with no transaction result, for example because of
            // a busy flag or a missing channel, so an error result carries code -1 and the
            // OnFinish message.
            if (_responses.Count > 0)
                return (PaymentResult)_responses[0];
            else
            {
                PaymentResult errorResult = new PaymentResult();
                errorResult.ErrorCode = -1;
                errorResult.ErrorMsg = strFinishMessage;
                return errorResult;
            }
        }

        /// <summary>
        /// Synchronized Payment Procedure.
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <returns></returns>
        public PaymentResult DoSyncPayment(String PaymentAmount, String Tashim, String InvoiceNumber, String pcposAppId, DateTime Date)
        {
            _waitHandle.Reset();
            // Same reset, start and wait sequence as the overload without an application id.
            DoASyncPayment(PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, this);
            _waitHandle.WaitOne();

            if (_responses.Count > 0)
                return (PaymentResult)_responses[0];
            else
            {
                PaymentResult errorResult = new PaymentResult();
                errorResult.ErrorCode = -1;
                errorResult.ErrorMsg = strFinishMessage;
                return errorResult;
            }
        }

        public PaymentResult DoSyncPaymentWithInquiry(int inquiryCode, String PaymentAmount, String Tashim, String InvoiceNumber, DateTime Date)
        {
            _waitHandle.Reset();
            DoASyncPaymentWithInquiry(inquiryCode, PaymentAmount, Tashim, InvoiceNumber, Date, this);
            // Returns the first result of the numbered request or, if none arrived, the -1 error
            // built from the finish message.
            _waitHandle.WaitOne();

            if (_responses.Count > 0)
                return (PaymentResult)_responses[0];
            else
            {
                PaymentResult errorResult = new PaymentResult();
                errorResult.ErrorCode = -1;
                errorResult.ErrorMsg = strFinishMessage;
                return errorResult;
            }
        }

        public PaymentResult DoSyncInquiry()
        {
            _waitHandle.Reset();
            // Blocks until the inquiry's worker calls OnFinish on this object.
            DoASyncInquiry(this);
            _waitHandle.WaitOne();

            if (_responses.Count > 0)
                return (PaymentResult)_responses[0];
            else
            {
                PaymentResult errorResult = new PaymentResult();
                errorResult.ErrorCode = -1;
                errorResult.ErrorMsg = strFinishMessage;
                return errorResult;
            }
        }


        /// <summary>
        /// ASynchronized Payment Procedure.
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        public void DoASyncPayment(String PaymentAmount, String Tashim, String InvoiceNumber, DateTime Date, ITransactionDoneHandler handler)
        {
            // Clearing here on the calling thread, and again in InitForNewExecution, keeps results
            // of an earlier run out of the next synchronous read.
            int expectedResponseCount = 1;
            // Sends an empty application id through the same request builder the overload with an
            // id uses.
            String pcposAppId = "";
            _responses.Clear();

            execThread = new Thread(() =>
            {
                // The worker checks, in this order, the busy flag, the channel and the request
                // size; each failure reports through handler.OnFinish and sends nothing.
                if (IsExecutionInProgress)
                {
                    handler.OnFinish(LabelResolver.GetString(3182));
                    return;
                }

                if (channel == null)
                {
                    handler.OnFinish(LabelResolver.GetString(3312));
                    return;
                }

                int numBytes = 0;
                InitForNewExecution();

                byte[] buffer = PosMessageCodec.BuildTrackedRequest(
                    PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, out numBytes
                );

                // A count above 10 from the builder rejects the request before anything is sent.
                if (numBytes > 10)
                {
                    handler.OnFinish(LabelResolver.GetString(3468));
                    return;
                }

                // The timeout and both flags are read from the properties at this moment and
                // passed by value, so later property changes do not affect this run.
                channel.Send(buffer, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);

            });

            execThread.IsBackground = true;
            execThread.Start();
        }

        /// <summary>
        /// ASynchronized Payment Procedure.
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        public void DoASyncPayment(String PaymentAmount, String Tashim, String InvoiceNumber, String pcposAppId, DateTime Date, ITransactionDoneHandler handler)
        {
            // Same as the overload above, except that the caller supplies the application id.
            int expectedResponseCount = 1;
            _responses.Clear();

            execThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish(LabelResolver.GetString(3182));
                    return;
                }

                if (channel == null)
                {
                    handler.OnFinish(LabelResolver.GetString(3312));
                    return;
                }

                int numBytes = 0;
                InitForNewExecution();

                byte[] buffer = PosMessageCodec.BuildTrackedRequest(
                    PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, out numBytes
                );

                if (numBytes > 10)
                {
                    handler.OnFinish(LabelResolver.GetString(3468));
                    return;
                }

                channel.Send(buffer, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);

            });

            execThread.IsBackground = true;
            execThread.Start();
        }

        /// <summary>
        /// ASynchronized Bill Payment Procedure.
        /// </summary>
        /// <param name="paymentIds"></param>
        /// <param name="billIds"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        public void DoASyncBillPayment(String PaymentIds, String BillIds, DateTime Date, ITransactionDoneHandler handler)
        {
            // Overwritten by BuildRequest, which returns the number of responses to wait for.
            int expectedResponseCount = 1;

            execThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish(LabelResolver.GetString(3182));
                    return;
                }

                if (channel == null)
                {
                    handler.OnFinish(LabelResolver.GetString(3312));
                    return;
                }

                string msg = "";
                // The id lists are checked before InitForNewExecution, so a rejected call leaves
                // earlier results and pending invoices in place.
                if (!checkPayIdBill(PaymentIds, BillIds, ref msg))
                {
                    handler.OnFinish(LabelResolver.GetString(3516) + msg);
                    return;
                }

                InitForNewExecution();

                byte[] buffer = PosMessageCodec.BuildRequest(
                    PaymentIds, BillIds, Date, out expectedResponseCount
                );

                // More than 10 expected responses rejects the bill batch with its own message.
                if (expectedResponseCount > 10)
                {
                    handler.OnFinish(LabelResolver.GetString(3576));
                    return;    
                }

                channel.Send(buffer, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);

            });

            execThread.IsBackground = true;
            execThread.Start();
        }


        /// <summary>
        /// ASynchronized Inquiry Procedure.
        /// </summary>
        /// <param name="handler"></param>
        public void DoASyncInquiry(ITransactionDoneHandler handler)
        {

            int expectedResponseCount = 1;
            _responses.Clear();

            execThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish(LabelResolver.GetString(3182));
                    return;
                }

                if (channel == null)
                {
                    handler.OnFinish(LabelResolver.GetString(3312));
                    return;
                }

                InitForNewExecution();

                // The inquiry takes no arguments, has no size check and always expects one
                // response.
                byte[] buffer = PosMessageCodec.BuildSimpleRequest();

                channel.Send(buffer, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);

            });

            execThread.IsBackground = true;
            execThread.Start();
        }

        /// <summary>
        /// ASynchronized Payment Procedure.
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        public void DoASyncPaymentWithInquiry(int inquiryCode, String PaymentAmount, String Tashim, String InvoiceNumber, DateTime Date, ITransactionDoneHandler handler)
        {

            int expectedResponseCount = 1;
            _responses.Clear();

            execThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish(LabelResolver.GetString(3182));
                    return;
                }

                if (channel == null)
                {
                    handler.OnFinish(LabelResolver.GetString(3312));
                    return;
                }

                // A zero or negative inquiry code is rejected before any state is cleared.
                if (inquiryCode <= 0)
                {
                    handler.OnFinish(LabelResolver.GetString(3668));
                    return;
                }

                int numBytes = 0;
                InitForNewExecution();

                byte[] buffer = PosMessageCodec.BuildNumberedRequest(
                    inquiryCode, PaymentAmount, Tashim, InvoiceNumber, Date, out numBytes
                );

                if (numBytes > 10)
                {
                    handler.OnFinish(LabelResolver.GetString(3468));
                    return;
                }

                channel.Send(buffer, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);
                
            });

            execThread.IsBackground = true;
            execThread.Start();
        }

        /// <summary>
        /// Drops collected results and asks PosMessageCodec to clear its pending invoices, so each
        /// run starts empty.
        /// </summary>
        public void InitForNewExecution()
        {
            _responses.Clear();
            PosMessageCodec.ClearPendingInvoices();
        }
        #region ITransactionDoneHandler Members

        public void OnTransactionDone(TransactionResult result)
        {
            // Called once per transaction result; the synchronous methods read only the first
            // entry.
            _responses.Add(result);
        }

        public void OnFinish(String message)
        {
            // The message is stored before Set, so the released synchronous caller can read it
            // when it builds an error result.
            strFinishMessage = message;
            _waitHandle.Set();
        }

        /// <summary>
        /// The pos title request handling method.
        /// </summary>
        /// <returns></returns>
        public PosInquiryTitleResponseModel OnTitleRequest()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The pos inquiry request handling method.
        /// </summary>
        /// <param name="data"></param>
        public void OnPosInquiryRequest(String data, String ip)
        {
            throw new NotImplementedException();
        }
        #endregion
       
        public int TimeOutPerTransaction
        {   
            get
            { return timeOutPerTransaction; }

            set
            {
                // Out-of-range values are ignored without error and the previous value is kept:
                // 60000 and 300000 are both ignored, while 90000 is accepted.
                if (value > 60000 && value < 300000)
                    timeOutPerTransaction = value;
            }
        }

        public bool DisablePosResponse
        {
            get { return disablePosResponse; }
            set { disablePosResponse = value; }
        }

        public bool ResponseConnectionMode
        {
            get { return responseConnectionMode; }
            set { responseConnectionMode = value; }
        }

        public void Stop()
        {
            try
            {
                // Any exception from Abort is swallowed, so the channel is still disconnected and
                // the flag still reset.
                if (execThread != null)
                    execThread.Abort();
            }
            catch (Exception) {};

            // Polls every 10 ms until the aborted thread has ended.
            while (execThread != null && execThread.IsAlive)
                Thread.Sleep(10);

            // Disconnects only after the worker has ended, so the channel is not closed under a
            // running Send.
            if (channel != null)
                channel.Disconnect();

            // Clears the shared flag for every instance, not just this one.
            IsExecutionInProgress = false;
        }

        private Boolean checkPayIdBill(String paymentIds, String billIds, ref String msg)
        {
            // Both lists are split on ';' and only their lengths are compared: "1;2" against "3"
            // gives 2 against 1 and fails with message 982, while "a;b" against "c;d" passes
            // without the values being checked.
            string[] paymentIdList = paymentIds.Split(';');
            string[] billIdList = billIds.Split(';');

            
            if (paymentIdList.GetLength(0) != billIdList.GetLength(0))
            {
                msg = LabelResolver.GetString(982);
                return false;
            }
            return true;
        }
       }
}
