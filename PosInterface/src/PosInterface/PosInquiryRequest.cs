/*
 * Inquiry request that adds inquiry data and an IP address to the merchant and terminal
 * identifiers, with a one-line JSON-style text form and a field-by-field copy.
 */
using System;
using System.Linq;
using System.Text;

namespace PosInterface
{
    public class PosInquiryRequest : PosRequest
    {
        public string InquiryData{ get; set; }
        public string Ip { get; set; }
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            // A null property renders as an empty string between its quotes.
            s.Append("{\"InquiryData\":\"").Append(InquiryData).Append("\",\"MerchantId\":\"").Append(MerchantId).Append("\",\"TerminalId\":\"").Append(TerminalId).Append("\",\"Ip\":\"").Append(Ip).Append("\"").Append("}");
            return s.ToString();
        }
        /// <summary>
        /// Like the base Clone, this needs every property non-null.
        /// </summary>
        public PosInquiryRequest Clone()
        {
            return new PosInquiryRequest
            {
                MerchantId = String.Copy(MerchantId),
                TerminalId = String.Copy(TerminalId),
                InquiryData = String.Copy(InquiryData),
                Ip = String.Copy(Ip)
            };
        }
    }
}
