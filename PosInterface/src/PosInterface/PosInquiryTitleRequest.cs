/*
 * Title inquiry request that carries a POS serial alongside the merchant and terminal identifiers,
 * with its own text form and field-by-field copy.
 */
using System;
using System.Linq;
using System.Text;

namespace PosInterface
{
    public class PosInquiryTitleRequest : PosRequest
    {
        public string PosSerial { get; set; }
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append("{\"MerchantId\":\"").Append(MerchantId).Append("\",\"TerminalId\":\"").Append(TerminalId).Append("\",\"PosSerial\":\"").Append(PosSerial).Append("\"").Append("}");
            return s.ToString();
        }
        /// <summary>
        /// Returns a PosInquiryTitleRequest and hides the base Clone rather than overriding it.
        /// </summary>
        public PosInquiryTitleRequest Clone()
        {
            return new PosInquiryTitleRequest
            {
                MerchantId = String.Copy(MerchantId),
                TerminalId = String.Copy(TerminalId),
                PosSerial = String.Copy(PosSerial)
            };
        }
    }
}
