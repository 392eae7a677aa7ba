/*
 * Carries one payment reply as plain settable properties and renders it as a single line of
 * name=value pairs. With ClassInterfaceType.None no class interface is generated, so COM callers
 * reach it through IpaymentResult.
 */
using System.Runtime.InteropServices;

namespace PosInterface
{
    /// <summary>The reply to a DoPayment, as SendInfo reads it off the reader's $POSBUY message.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class PaymentResult : IpaymentResult
    {
        public Enums.TransactionType TranType { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
        public long PaymentAmount { get; set; }
        public long RRN { get; set; }
        public long Stan { get; set; }
        public string DateTime { get; set; }
        public long MerchantId { get; set; }
        public long TerminalId { get; set; }

        public override string ToString()
        {
            // TranType is left out of this line, so the example till's printout never shows it.
            return "ErrorCode=" + ErrorCode + " ErrorMsg=" + ErrorMsg + " PaymentAmount=" + PaymentAmount +
                   " RRN=" + RRN + " Stan=" + Stan + " DateTime=" + DateTime +
                   " MerchantId=" + MerchantId + " TerminalId=" + TerminalId;
        }
    }
}
