/*
 * Base request holding merchant and terminal identifiers; ToString writes them as a single-line
 * JSON-style object.
 */
using System;
using System.Linq;
using System.Text;

namespace PosInterface
{
    public class PosRequest
    {
        public String MerchantId { get; set; }
        public String TerminalId { get; set; }
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append("{\"MerchantId\":\"").Append(MerchantId).Append("\",\"TerminalId\":\"").Append(TerminalId).Append("\"").Append("}");
            return s.ToString();
        }
        /// <summary>
        /// Both identifiers must be non-null, since String.Copy throws ArgumentNullException on
        /// null; the subclass copies follow the same rule.
        /// </summary>
        public PosRequest Clone()
        {
            return new PosRequest
            {
                MerchantId = String.Copy(MerchantId),
                TerminalId = String.Copy(TerminalId)
            };
        }
    }
}
