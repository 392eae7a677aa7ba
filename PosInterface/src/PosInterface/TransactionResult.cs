/*
 * Defines the result objects returned for POS transactions, and a TCP service that receives POS
 * requests and hands them to a handler. TransactionResult holds the fields shared by every result
 * and sets its strings to empty, so ToString and Clone work on a new object. PaymentResult and
 * BillPaymentResult each add their own identifiers and copy all fields in Clone.
 * EchoServiceProvider collects incoming bytes as text and asks PosClient.PosMessageCodec to parse
 * them. It passes a parsed title request or inquiry request to the ITransactionDoneHandler given
 * at construction, and only the title request gets a reply written back.
 */
using System;
using System.Text;
using TcpLib;
using System.Runtime.InteropServices;

namespace PosInterface
{
    /// <summary>
    /// AutoDual exposes the class to COM clients through a dual interface built from its public
    /// members, so adding or reordering public members changes that interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public abstract class TransactionResult
    {
        #region Properties
        /// <summary>
        /// TranType
        /// </summary>
        public Enums.TransactionType TranType { get; set; }
        /// <summary>
        /// ErrorCode
        /// </summary>
        public int ErrorCode { get; set; }
        /// <summary>
        /// ErrorMsg
        /// </summary>
        public string ErrorMsg { get; set; }
        /// <summary>
        /// PaymentAmount
        /// </summary>
        public string PaymentAmount { get; set; }
        /// <summary>
        /// RRN
        /// </summary>
        public string RRN { get; set; }
        /// <summary>
        /// Stan
        /// </summary>
        public string Stan { get; set; }
        /// <summary>
        /// DateTime
        /// </summary>
        public string DateTime { get; set; }
        /// <summary>
        /// MerchantId
        /// </summary>
        public string MerchantId { get; set; }
        /// <summary>
        /// TerminalId
        /// </summary>
        public string TerminalId { get; set; }
        /// <summary>
        /// CardNumber
        /// </summary>
        public string CardNumber { get; set; }
        /// <summary>
        /// MessageId
        /// </summary>
        public string MessageId { get; set; }
        #endregion

        /// <summary>
        /// Each subclass returns a new object of its own type with every field copied, including
        /// the fields only that subclass has.
        /// </summary>
        public abstract TransactionResult Clone();

        public override string ToString()
        {
            // Values run straight into the next label with no separator; for example, ErrorCode 0
            // and ErrorMsg "ok" give "ErrorCode=0ErrorMsg=ok...".
            String str = "ErrorCode=" + ErrorCode + "ErrorMsg=" + ErrorMsg +
                         "PaymentAmount=" + PaymentAmount +
                         "RRN=" + RRN + "Stan=" + Stan + "DateTime=" +
                         DateTime + "MerchantId=" + MerchantId + "TerminalId=" + TerminalId + "CardNumber=" + CardNumber +
                         "MessageId=" + MessageId;
            return str;
        }
        /// <summary>
        /// Every string starts as "" rather than null, and the Clone overrides depend on this
        /// because String.Copy throws ArgumentNullException on null.
        /// </summary>
        protected TransactionResult()
        {
            this.ErrorMsg = "";
            this.PaymentAmount = "";
            this.RRN = "";
            this.Stan = "";
            this.DateTime = "";
            this.MerchantId = "";
            this.TerminalId = "";
            this.CardNumber = "";
            this.MessageId = "";
        }
    }
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PaymentResult : TransactionResult
    {
        /// <summary>
        /// InvoiceNumber
        /// </summary>
        public string InvoiceNumber { get; set; }
        public override string ToString()
        {
            // The subclass field follows the base text, and the result closes with "]".
            String str = base.ToString() + "InvoiceNumber=" + (InvoiceNumber) + "]";
            return str;
        }
        public override TransactionResult Clone()
        {
            var t = new PaymentResult();
            // String.Copy makes new string instances, while TranType and ErrorCode are value types
            // and are assigned directly.
            t.CardNumber = String.Copy(CardNumber);
            t.DateTime = String.Copy(DateTime);
            t.ErrorCode = ErrorCode;
            t.ErrorMsg = String.Copy(ErrorMsg);
            t.InvoiceNumber = String.Copy(InvoiceNumber);
            t.MerchantId = String.Copy(MerchantId);
            t.MessageId = String.Copy(MessageId);
            t.PaymentAmount = String.Copy(PaymentAmount);
            t.RRN = String.Copy(RRN);
            t.Stan = String.Copy(Stan);
            t.TerminalId = String.Copy(TerminalId);
            t.TranType = TranType;

            return t;
        }
        public PaymentResult()
            : base()
        {
            this.InvoiceNumber = "";
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BillPaymentResult : TransactionResult
    {
        /// <summary>
        /// PaymentId
        /// </summary>
        public string PaymentId { get; set; }
        /// <summary>
        /// BillId
        /// </summary>
        public string BillId { get; set; }
        public override string ToString()
        {
            String str = base.ToString() + "PaymentId=" + (PaymentId) + "BillId=" + (BillId) + "]";
            return str;
        }
        public override TransactionResult Clone()
        {
            var t = new BillPaymentResult();
            // A null BillId or PaymentId set after construction would make String.Copy throw here,
            // because only the constructor guarantees "".
            t.BillId = String.Copy(BillId);
            t.CardNumber = String.Copy(CardNumber);
            t.DateTime = String.Copy(DateTime);
            t.ErrorCode = ErrorCode;
            t.ErrorMsg = String.Copy(ErrorMsg);
            t.MerchantId = String.Copy(MerchantId);
            t.MessageId = String.Copy(MessageId);
            t.PaymentAmount = String.Copy(PaymentAmount);
            t.PaymentId = String.Copy(PaymentId);
            t.RRN = String.Copy(RRN);
            t.Stan = String.Copy(Stan);
            t.TerminalId = String.Copy(TerminalId);
            t.TranType = TranType;

            return t;
        }
        public BillPaymentResult()
            : base()
        {
            this.PaymentId = "";
            this.BillId = "";
        }
    }

    public class EchoServiceProvider : TcpServiceProvider
    {
        private ITransactionDoneHandler _handler;
        /// <summary>
        /// Starts as null, and the += below treats null as empty, so the first read simply sets it.
        /// </summary>
        private string _msg;
        public EchoServiceProvider(ITransactionDoneHandler handler)
            : base()
        {
            _handler = handler;
        }
        /// <summary>
        /// The new provider shares the same handler but starts with no buffered text, so partial
        /// input from one connection does not carry over to another.
        /// </summary>
        public override object Clone()
        {
            return new EchoServiceProvider(_handler);
        }

        public override void OnAcceptConnection(ConnectionState state)
        {
        }

        public override void OnReceiveData(ConnectionState state)
        {
            byte[] buf = new byte[1024];
            while (state.AvailableData > 0)
            {
                // Reads at most 1024 bytes per pass; a request split across reads, or longer than
                // one read, is parsed whole from `_msg`.
                int len = state.Read(buf, 0, 1024);
                if (len > 0)
                {
                    // `_msg` collects the raw text read since the last whole request; it is cleared
                    // once a request parses or proves invalid, and kept while it is incomplete.
                    _msg += Encoding.UTF8.GetString(buf, 0, len);
                    bool correctlyReceived = false;
                    PosRequest request = null;
                    // The whole accumulated text is encoded again and parsed from its start on
                    // each read, so the codec sees the complete request once all of its parts have
                    // arrived.
                    byte[] pending = Encoding.UTF8.GetBytes(_msg);
                    bool parsed = PosClient.PosMessageCodec.TryParseRequest(pending, pending.Length, out correctlyReceived, out  request);
                    // When the codec returns false but reports correctlyReceived as true, the text
                    // is kept as an incomplete request waiting for more bytes.
                    if (parsed || !correctlyReceived) _msg = "";
                    if (parsed)
                    {
                        if (request is PosInquiryTitleRequest)
                        {
                            // The handler supplies the title and its minimum and maximum character
                            // counts, and the codec frames them into the reply bytes.
                            var responseModel = _handler.OnTitleRequest();
                            //Send title;
                            var response = PosClient.PosMessageCodec.BuildFramedMessage(responseModel.Title,
                                                       responseModel.MinimumCharacter, responseModel.MaximumCharacter);
                            state.Write(response, 0, response.Length);
                            _msg = "";
                        }
                        else if (request is PosInquiryRequest)
                        {
                            // The inquiry data and Ip are passed to the handler, and nothing is
                            // written back to the client on this path.
                            _handler.OnPosInquiryRequest(((PosInquiryRequest)request).InquiryData, ((PosInquiryRequest)request).Ip);
                        }
                    }
                }
                else
                {
                    // A read that returns no bytes ends the connection instead of adding to the
                    // buffer.
                    state.EndConnection();
                }
            }
        }

        public override void OnDropConnection(ConnectionState state)
        {
        }
    }
}
