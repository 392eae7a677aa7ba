/*
 * Builds checksummed text frames for outgoing point-of-sale requests, and parses framed responses
 * and incoming requests. Each public Build method takes an id from a shared static counter. The
 * tracked and numbered variants also store the invoice number under that id. A Compose method then
 * joins the fields with the separator resolved from resource 2158, and FrameMessage wraps the
 * ASCII bytes with a start marker, a checksum starter, the XOR checksum text and an end marker.
 * The two TryParse methods reverse this: they wait for the end marker, split on the separator,
 * verify the checksum and choose a parser from the first eight characters. A parsed payment
 * response whose id matches a stored invoice receives that invoice number, and the entry is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;

namespace PosClient
{
    class PosMessageCodec
    {
        /// <summary>
        /// Last id handed out. It starts at 0, so the first id is 1, and NextMessageId is the only
        /// code that advances it.
        /// </summary>
        private static int messageCounter;
        /// <summary>
        /// Invoice numbers keyed by the message id of a tracked or numbered request. An entry
        /// leaves only when a payment response carrying that id is parsed, or when
        /// ClearPendingInvoices runs.
        /// </summary>
        private static Dictionary<int, string> pendingInvoices;

        /// <summary>
        /// Composes a request from parallel ';'-separated key and value lists, using a fresh
        /// message id. itemCount reports how many value parts were sent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static byte[] BuildRequest(string values, string keys, DateTime dateTime, out int itemCount)
        {
            int messageId = NextMessageId();
            return ComposeRequest(values, keys, dateTime, messageId, out itemCount);

        }

        /// <summary>
        /// The invoice is recorded before composing, so a response that echoes this id can later be
        /// matched back to the invoice. Dictionary.Add throws if the id is already pending, and in
        /// that case nothing is composed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static byte[] BuildTrackedRequest(string amount, string items, string invoiceNumber, string additionalData, DateTime dateTime, out int itemCount)
        {
            int messageId = NextMessageId();
            // Keyed by the same id that is written into the frame. TryParseResponse uses the id
            // field echoed in a payment response to look this entry up again.
            pendingInvoices.Add(messageId, string.Copy(invoiceNumber));
            return ComposeTrackedRequest(amount, items, invoiceNumber, additionalData, dateTime, out itemCount, messageId);

        }

        /// <summary>
        /// Same bookkeeping as BuildTrackedRequest, but the frame carries a caller-supplied request
        /// code and no additional data field.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static byte[] BuildNumberedRequest(int requestCode, string amount, string items, string invoiceNumber, DateTime dateTime, out int itemCount)
        {
            int messageId = NextMessageId();
            pendingInvoices.Add(messageId, string.Copy(invoiceNumber));
            return ComposeNumberedRequest(requestCode, amount, items, invoiceNumber, dateTime, out itemCount, messageId);

        }

        /// <summary>
        /// A frame holding only the header, its type tag and a fresh message id, with no other
        /// fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static byte[] BuildSimpleRequest()
        {
            int messageId = NextMessageId();
            return ComposeSimpleRequest(messageId);

        }

        /// <summary>
        /// Maps a numeric error code from a response to a localized text through resource ids. Any
        /// code not listed here, including negative ones, falls through to the text for resource
        /// 2106.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static string GetErrorMessage(int errorCode)
        {
            if (errorCode == 0)
                return Resources.LabelResolver.GetString(1132);
            else if (errorCode == 3)
                return Resources.LabelResolver.GetString(1158);
            else if (errorCode == 777)
                return Resources.LabelResolver.GetString(1212);
            else if (errorCode == 5)
                return Resources.LabelResolver.GetString(1266);
            else if (errorCode == 6)
                return Resources.LabelResolver.GetString(1322);
            else if (errorCode == 12)
                return Resources.LabelResolver.GetString(1342);
            else if (errorCode == 51)
                return Resources.LabelResolver.GetString(1376);
            else if (errorCode == 55)
                return Resources.LabelResolver.GetString(1420);
            else if (errorCode == 56)
                return Resources.LabelResolver.GetString(1464);
            else if (errorCode == 61)
                return Resources.LabelResolver.GetString(1500);
            else if (errorCode == 84)
                return Resources.LabelResolver.GetString(1572);
            else if (errorCode == 400)
                return Resources.LabelResolver.GetString(1640);
            else if (errorCode == 402)
                return Resources.LabelResolver.GetString(1714);
            else if (errorCode == 403)
                return Resources.LabelResolver.GetString(1772);
            else if (errorCode == 410)
                return Resources.LabelResolver.GetString(1808);
            else if (errorCode == 412)
                return Resources.LabelResolver.GetString(1850);
            else if (errorCode == 500)
                return Resources.LabelResolver.GetString(1920);
            else if (errorCode == 501)
                return Resources.LabelResolver.GetString(1952);
            else if (errorCode == 502)
                return Resources.LabelResolver.GetString(2060);
            else
                return Resources.LabelResolver.GetString(2106);

        }

        /// <summary>
        /// Header, type tag from resource 2146, timestamp, message id and item count are followed
        /// by one key/value pair per value part. The resulting string is handed to FrameMessage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static byte[] ComposeRequest(string values, string keys, DateTime dateTime, int messageId, out int itemCount)
        {
            itemCount = 0;
            string message = string.Empty;
            // Both lists are split independently, and the loop indexes keyParts with the value
            // index. keys must therefore have at least as many parts as values, or the loop throws
            // IndexOutOfRangeException.
            string[] valueParts = values.Split(new char[] { ';' });
            string[] keyParts = keys.Split(new char[] { ';' });
            // The count comes from values only. An empty values string still splits into one empty
            // part, so it gives a count of 1 and one pair is written.
            itemCount = valueParts.GetLength(0);
            message = Resources.LabelResolver.GetString(2138);
            message += Resources.LabelResolver.GetString(2146);
            message = message + FormatDateTime(dateTime) + Resources.LabelResolver.GetString(2158) + Convert.ToString(messageId) + Resources.LabelResolver.GetString(2158) + Convert.ToString(itemCount);
            byte[] frame;
            for (int index = 0; index < itemCount; index++)
            {
                // Each pair is written key first, then value. For example, values "10;20" with
                // keys "a;b" appends sep a sep 10 sep b sep 20, where sep is the separator string.
                message = message + Resources.LabelResolver.GetString(2158) + keyParts[index] + Resources.LabelResolver.GetString(2158) + valueParts[index];
            }

            frame = FrameMessage(ref message);
            return frame;
        }

        /// <summary>
        /// Builds a frame whose text is encoded with code page 1256 while its header and numbers
        /// stay ASCII. This is why it assembles bytes directly instead of going through the
        /// string-based FrameMessage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static byte[] BuildFramedMessage(string text, int firstValue, int secondValue)
        {
            List<byte> payload = new List<byte>();
            string header = string.Empty;
            header = Resources.LabelResolver.GetString(2138);
            header += Resources.LabelResolver.GetString(2164);
            payload.AddRange(System.Text.Encoding.ASCII.GetBytes(header));
            payload.AddRange(System.Text.Encoding.GetEncoding(1256).GetBytes(text));
            // The trailing separator is added here by hand, because FramePayload, unlike
            // FrameMessage, appends none.
            payload.AddRange(System.Text.Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2158) + firstValue.ToString() + Resources.LabelResolver.GetString(2158) + secondValue.ToString() + Resources.LabelResolver.GetString(2158)));
            byte[] frame = FramePayload(payload.ToArray());
            return frame;
        }

        /// <summary>
        /// Byte-level twin of FrameMessage: start marker, payload, checksum starter, checksum text,
        /// end marker. The checksum covers only the payload bytes, not the markers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static byte[] FramePayload(byte[] payload)
        {
            byte checksum = ComputeChecksum(payload);
            // Resource 2176 is the numeric format string for the checksum, and
            // VerifyRequestChecksum and ParseTransactionResult use the same format. The received
            // checksum text must match it exactly, case included, because the comparison is an
            // ordinal string equality.
            string checksumText = checksum.ToString(Resources.LabelResolver.GetString(2176));
            byte[] checksumBytes = System.Text.Encoding.ASCII.GetBytes(checksumText);
            byte[] startBytes = System.Text.Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2184));
            byte[] checksumStarterBytes = System.Text.Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2190));
            byte[] endBytes = System.Text.Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2196));
            List<byte> frame = new List<byte>();
            frame.AddRange(startBytes);
            frame.AddRange(payload);
            frame.AddRange(checksumStarterBytes);
            frame.AddRange(checksumBytes);
            frame.AddRange(endBytes);
            payload = frame.ToArray();
            return payload;
        }

        /// <summary>
        /// Fields after the header are amount, invoice number, timestamp, message id, pair count,
        /// the pairs themselves and finally additionalData.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static byte[] ComposeTrackedRequest(string amount, string items, string invoiceNumber, string additionalData, DateTime dateTime, out int itemCount, int messageId)
        {
            string message = string.Empty;
            string[] itemParts = items.Split(new char[] { ';' });
            itemCount = 0;
            itemCount = itemParts.GetLength(0);
            // items alternates key and value, so the count is half the parts, rounded down.
            // "A;1;B;2;C" has 5 parts and gives 2 pairs, so the unpaired "C" is never sent. An
            // empty string gives 1 part and therefore 0 pairs.
            itemCount = itemCount / 2;
            message = Resources.LabelResolver.GetString(2138);
            message += Resources.LabelResolver.GetString(2204);
            message = message + Convert.ToString(amount) + Resources.LabelResolver.GetString(2158) + invoiceNumber + Resources.LabelResolver.GetString(2158) + FormatDateTime(dateTime);
            message = message + Resources.LabelResolver.GetString(2158) + Convert.ToString(messageId);
            message = message + Resources.LabelResolver.GetString(2158) + Convert.ToString(itemCount);
            byte[] frame;
            for (int index = 0; index < itemCount; index++)
            {
                // Part 2*index is written before part 2*index+1, which preserves the caller's
                // order within each pair.
                message = message + Resources.LabelResolver.GetString(2158) + itemParts[2 * index] + Resources.LabelResolver.GetString(2158) + itemParts[2 * index + 1];
            }

            // additionalData is always appended as the last field, even when it is empty, so the
            // receiver still sees the separator for it.
            message = message + Resources.LabelResolver.GetString(2158) + Convert.ToString(additionalData);
            frame = FrameMessage(ref message);
            return frame;
        }

        /// <summary>
        /// Same layout as ComposeTrackedRequest, except that the request code follows the type tag
        /// directly, with no separator between them, and no additional data field is appended.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static byte[] ComposeNumberedRequest(int requestCode, string amount, string items, string invoiceNumber, DateTime dateTime, out int itemCount, int messageId)
        {
            string message = string.Empty;
            string[] itemParts = items.Split(new char[] { ';' });
            itemCount = 0;
            itemCount = itemParts.GetLength(0);
            // Pairs are counted as in ComposeTrackedRequest: parts divided by two, with an odd
            // trailing part dropped.
            itemCount = itemCount / 2;
            message = Resources.LabelResolver.GetString(2138);
            message += Resources.LabelResolver.GetString(2216);
            message += Convert.ToString(requestCode);
            message = message + Resources.LabelResolver.GetString(2158) + Convert.ToString(amount) + Resources.LabelResolver.GetString(2158) + invoiceNumber + Resources.LabelResolver.GetString(2158) + FormatDateTime(dateTime);
            message = message + Resources.LabelResolver.GetString(2158) + Convert.ToString(messageId);
            message = message + Resources.LabelResolver.GetString(2158) + Convert.ToString(itemCount);
            byte[] frame;
            for (int index = 0; index < itemCount; index++)
            {
                message = message + Resources.LabelResolver.GetString(2158) + itemParts[2 * index] + Resources.LabelResolver.GetString(2158) + itemParts[2 * index + 1];
            }

            frame = FrameMessage(ref message);
            return frame;
        }

        /// <summary>
        /// Header, type tag from resource 2228 and message id only, with no separator between the
        /// tag and the id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static byte[] ComposeSimpleRequest(int messageId)
        {
            string message = string.Empty;
            message = Resources.LabelResolver.GetString(2138);
            message += Resources.LabelResolver.GetString(2228);
            message += Convert.ToString(messageId);
            byte[] frame = FrameMessage(ref message);
            return frame;
        }

        /// <summary>
        /// Terminates the field list with one separator, then frames the ASCII bytes. Because
        /// message is passed by ref, the caller's string also gains the trailing separator.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static byte[] FrameMessage(ref string message)
        {
            message = message + Resources.LabelResolver.GetString(2158);
            // Encoding.ASCII replaces characters outside ASCII with '?'. The checksum is then
            // computed over the replaced bytes, so it matches what is actually sent.
            var payload = Encoding.ASCII.GetBytes(message);
            byte checksum = ComputeChecksum(payload);
            string checksumText = checksum.ToString(Resources.LabelResolver.GetString(2176));
            byte[] checksumBytes = System.Text.Encoding.ASCII.GetBytes(checksumText);
            byte[] startBytes = Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2184));
            byte[] checksumStarterBytes = Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2190));
            byte[] endBytes = Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2196));
            List<byte> frame = new List<byte>();
            frame.AddRange(startBytes);
            frame.AddRange(payload);
            frame.AddRange(checksumStarterBytes);
            frame.AddRange(checksumBytes);
            frame.AddRange(endBytes);
            payload = frame.ToArray();
            return payload;
        }

        /// <summary>
        /// Produces yyyyMMddHHmmss-style digits by hand. Month, day, hour, minute and second are
        /// zero-padded to two digits, for example a month of 3 becomes "03". The year is not
        /// padded, so years below 1000 yield fewer than 14 characters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static string FormatDateTime(DateTime value)
        {
            return value.Year.ToString() + value.Month.ToString().PadLeft(2, '0') + value.Day.ToString().PadLeft(2, '0') + value.Hour.ToString().PadLeft(2, '0') + value.Minute.ToString().PadLeft(2, '0') + value.Second.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// XOR of every byte. The first byte seeds the value and each later byte is XORed in. For
        /// bytes 0x41 and 0x42 the result is 0x03, and an empty array gives 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static byte ComputeChecksum(byte[] data)
        {
            int position = 0;
            byte checksum = 0;
            foreach (var current in data)
            {
                // Seeding with the first byte gives the same result as starting from 0, because 0
                // XOR x equals x.
                if (position == 0)
                    checksum = current;
                else
                    checksum = Convert.ToByte(checksum ^ current);
                position++;
            }

            return checksum;
        }

        /// <summary>
        /// Returns true only for a frame whose checksum checks out and whose type parser finds
        /// every required field. When it returns false, isValid separates two cases. If it is true,
        /// the buffer is null or does not yet end with the end marker from resource 2196. If it is
        /// false, the frame was rejected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool TryParseRequest(byte[] buffer, int length, out bool isValid, out PosInterface.PosRequest request)
        {
            bool result = false;
            if (buffer == null)
            {
                return IncompleteRequest(out isValid, out request);
            }
            else
            {
                // Only the first length bytes are decoded. The end-marker test below is therefore
                // applied to the received part, not to the whole buffer.
                string message = Encoding.ASCII.GetString(buffer, 0, length);
                if (!message.EndsWith(Resources.LabelResolver.GetString(2196)))
                {
                    return IncompleteRequest(out isValid, out request);
                }
                else
                {
                    string[] fields = message.Split(new string[] { Resources.LabelResolver.GetString(2158) }, StringSplitOptions.None);
                    // Short-circuit order matters here. A message under 8 characters never reaches
                    // the checksum check or Substring, and goes straight to InvalidRequest.
                    if (message.Length >= 8 && VerifyRequestChecksum(fields, out request, message, out isValid))
                    {
                        // The first eight characters select the parser. They must equal resource
                        // 2240 or 2260 exactly, or the frame is rejected.
                        string messageType = message.Substring(0, 8);
                        if (messageType == Resources.LabelResolver.GetString(2240))
                        {
                            PosInterface.PosInquiryTitleRequest titleRequest = new PosInterface.PosInquiryTitleRequest();
                            result = ParseInquiryTitleRequest(fields, out titleRequest);
                            // A checked frame missing a required field is invalid, not incomplete.
                            isValid = result;
                            // request is assigned even when parsing failed, so on a false return
                            // the caller can receive a partly filled title request with isValid
                            // false.
                            request = titleRequest;
                            return result;
                        }
                        else if (messageType == Resources.LabelResolver.GetString(2260))
                        {
                            // The inquiry layout carries one more required field than the title
                            // layout, so its field positions are shifted by one.
                            PosInterface.PosInquiryRequest inquiryRequest = new PosInterface.PosInquiryRequest();
                            result = ParseInquiryRequest(fields, out inquiryRequest);
                            isValid = result;
                            request = inquiryRequest;
                            return result;
                        }
                        else
                            return InvalidRequest(out isValid, out request);
                    }
                    else
                        return InvalidRequest(out isValid, out request);
                }
            }

        }

        /// <summary>
        /// Requires fields 1 to 3 to be present and non-empty, and checks them in order. It stops
        /// at the first missing one, leaving the later properties unset. Field 0 holds the header
        /// and type and is not read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool ParseInquiryTitleRequest(string[] fields, out PosInterface.PosInquiryTitleRequest request)
        {
            request = new PosInterface.PosInquiryTitleRequest();
            if (fields.Length > 1 && !string.IsNullOrEmpty(fields[1]))
                request.MerchantId = fields[1];
            else
                return false;
            if (fields.Length > 2 && !string.IsNullOrEmpty(fields[2]))
                request.TerminalId = fields[2];
            else
                return false;
            if (fields.Length > 3 && !string.IsNullOrEmpty(fields[3]))
                request.PosSerial = fields[3];
            else
                return false;
            return true;
        }

        /// <summary>
        /// Fields 1 to 4 must all be present and non-empty. The first one missing ends parsing with
        /// false, and whatever was filled before it is kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool ParseInquiryRequest(string[] fields, out PosInterface.PosInquiryRequest request)
        {
            request = new PosInterface.PosInquiryRequest();
            if (fields.Length > 1 && !string.IsNullOrEmpty(fields[1]))
                request.InquiryData = fields[1];
            else
                return false;
            if (fields.Length > 2 && !string.IsNullOrEmpty(fields[2]))
                request.MerchantId = fields[2];
            else
                return false;
            if (fields.Length > 3 && !string.IsNullOrEmpty(fields[3]))
                request.TerminalId = fields[3];
            else
                return false;
            if (fields.Length > 4 && !string.IsNullOrEmpty(fields[4]))
                request.Ip = fields[4];
            else
                return false;
            return true;
        }

        /// <summary>
        /// Recomputes the XOR checksum and compares it with the checksum text carried in the frame.
        /// It only confirms integrity: the PosRequest it returns on success is empty and is
        /// replaced by the caller's type-specific parse.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool VerifyRequestChecksum(string[] fields, out PosInterface.PosRequest request, string message, out bool isValid)
        {
            var starter = new {
                                 CheckSumStarter = Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2190))
                             };
            byte[] messageBytes = Encoding.ASCII.GetBytes(message);
            List<byte> bytes = new List<byte>(messageBytes);
            // Only the first byte of the checksum starter is searched for, and the first
            // occurrence wins, so the checksum position depends on that byte not appearing earlier
            // in the frame.
            int checksumStart = bytes.FindIndex(a => a == starter.CheckSumStarter[0]);
            int lineEnd = bytes.FindIndex(delegate(byte a) {
                                      return a == 13;
                                  });
            // A starter at index 0 would leave no body. An end byte that is missing (-1) or comes
            // before the starter would make the GetRange lengths below negative, so both cases are
            // rejected first.
            if (checksumStart <= 0 || lineEnd <= checksumStart)
            {
                return InvalidRequest(out isValid, out request);
            }

            // Index 0 is skipped and the body runs up to, but not including, the starter. This
            // matches FrameMessage's checksum, which excludes the start marker, when that marker
            // is a single byte.
            List<byte> body = bytes.GetRange(1, checksumStart - 1);
            byte checksum = ComputeChecksum(body.ToArray());
            string expectedChecksum = checksum.ToString(Resources.LabelResolver.GetString(2176));
            // The received checksum text is every byte after the starter up to the first byte
            // equal to 13.
            List<byte> receivedBytes = bytes.GetRange(checksumStart + 1, lineEnd - checksumStart - 1);
            string receivedChecksum = Encoding.ASCII.GetString(receivedBytes.ToArray());
            if (receivedChecksum != expectedChecksum)
            {
                return InvalidRequest(out isValid, out request);
            }

            request = new PosInterface.PosRequest();
            isValid = true;
            return true;
        }

        /// <summary>
        /// Mirrors TryParseRequest: false with isValid true means incomplete, and false with
        /// isValid false means rejected. Here the type is chosen before the checksum is checked,
        /// and the checksum is verified inside ParseTransactionResult.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool TryParseResponse(byte[] buffer, int length, out bool isValid, out PosInterface.TransactionResult result)
        {
            if (buffer == null)
            {
                return IncompleteResponse(out isValid, out result);
            }
            else
            {
                string message = Encoding.ASCII.GetString(buffer, 0, length);
                if (!message.EndsWith(Resources.LabelResolver.GetString(2196)))
                {
                    return IncompleteResponse(out isValid, out result);
                }
                else
                {
                    string[] fields = message.Split(new string[] { Resources.LabelResolver.GetString(2158) }, StringSplitOptions.None);
                    // This guards Substring below. Note that the length is checked only after the
                    // end-marker test has passed.
                    if (message.Length < 8)
                        return InvalidResponse(out isValid, out result);
                    string messageType = message.Substring(0, 8);
                    // Payment responses take the invoice number stored by BuildTrackedRequest or
                    // BuildNumberedRequest. Removing the entry means a second response with the
                    // same id gets no invoice.
                    if (messageType == Resources.LabelResolver.GetString(2280))
                    {
                        result = new PosInterface.PaymentResult();
                        bool parsed = ParseTransactionResult(fields, result, message, out isValid);
                        int messageId;
                        string invoiceNumber;
                        // The id must parse as an int and be pending. Otherwise InvoiceNumber is
                        // left as constructed and the dictionary is unchanged.
                        if (int.TryParse(result.MessageId, out messageId))
                            if (pendingInvoices.TryGetValue(messageId, out invoiceNumber))
                            {
                                ((PosInterface.PaymentResult)result).InvoiceNumber = invoiceNumber;
                                pendingInvoices.Remove(messageId);
                            }

                        return parsed;
                    }
                    else if (messageType == Resources.LabelResolver.GetString(2300))
                    {
                        // Bill-payment responses share the common field layout and add two more
                        // fields, a bill id at index 10 and a payment id at index 11. Both are
                        // optional, and they are read only when the common parse succeeded.
                        result = new PosInterface.BillPaymentResult();
                        bool parsed = ParseTransactionResult(fields, result, message, out isValid);
                        if (parsed)
                        {
                            if (fields.Length > 10)
                            {
                                if (!string.IsNullOrEmpty(fields[10]))
                                    ((PosInterface.BillPaymentResult)result).BillId = string.Copy(fields[10]);
                            }

                            if (fields.Length > 11)
                            {
                                if (!string.IsNullOrEmpty(fields[11]))
                                    ((PosInterface.BillPaymentResult)result).PaymentId = string.Copy(fields[11]);
                            }

                            isValid = true;
                        }

                        return parsed;
                    }
                    else if (messageType == Resources.LabelResolver.GetString(2320))
                    {
                        // Same invoice matching as the first payment type; only the type tag from
                        // resource 2320 differs.
                        result = new PosInterface.PaymentResult();
                        bool parsed = ParseTransactionResult(fields, result, message, out isValid);
                        int messageId;
                        string invoiceNumber;
                        if (int.TryParse(result.MessageId, out messageId))
                            if (pendingInvoices.TryGetValue(messageId, out invoiceNumber))
                            {
                                ((PosInterface.PaymentResult)result).InvoiceNumber = invoiceNumber;
                                pendingInvoices.Remove(messageId);
                            }

                        return parsed;
                    }
                    else
                        return InvalidResponse(out isValid, out result);
                }
            }

        }

        /// <summary>
        /// Verifies the checksum the same way VerifyRequestChecksum does. It then fills the shared
        /// response fields by position, from 1 to 9: error code, amount, RRN, Stan, date-time,
        /// merchant, terminal, card number and message id. A field that is absent or empty is
        /// skipped and keeps its default value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool ParseTransactionResult(string[] fields, PosInterface.TransactionResult result, string message, out bool isValid)
        {
            var starter = new {
                                 CheckSumStarter = Encoding.ASCII.GetBytes(Resources.LabelResolver.GetString(2190))
                             };
            byte[] messageBytes = Encoding.ASCII.GetBytes(message);
            List<byte> bytes = new List<byte>(messageBytes);
            int checksumStart = bytes.FindIndex(a => a == starter.CheckSumStarter[0]);
            int lineEnd = bytes.FindIndex(delegate(byte a) {
                                      return a == 13;
                                  });
            if (checksumStart <= 0 || lineEnd <= checksumStart)
            {
                // On checksum failure, InvalidResponse sets the out parameter to null. result here
                // is a by-value parameter, so the object the caller created is not cleared; only
                // isValid tells the caller about the failure.
                return InvalidResponse(out isValid, out result);
            }

            List<byte> body = bytes.GetRange(1, checksumStart - 1);
            byte checksum = ComputeChecksum(body.ToArray());
            string expectedChecksum = checksum.ToString(Resources.LabelResolver.GetString(2176));
            List<byte> receivedBytes = bytes.GetRange(checksumStart + 1, lineEnd - checksumStart - 1);
            string receivedChecksum = Encoding.ASCII.GetString(receivedBytes.ToArray());
            if (receivedChecksum != expectedChecksum)
            {
                return InvalidResponse(out isValid, out result);
            }

            if (fields.Length > 1)
            {
                if (!string.IsNullOrEmpty(fields[1]))
                {
                    int errorCode;
                    // The error code is the only field that is type-checked. Non-numeric text
                    // rejects the whole response, while an empty error field is accepted and
                    // leaves ErrorCode unset.
                    if (!int.TryParse(fields[1], out errorCode))
                        return InvalidResponse(out isValid, out result);
                    result.ErrorCode = errorCode;
                    // The message text is derived from the code, so unknown codes still receive
                    // the fallback text from GetErrorMessage.
                    result.ErrorMsg = GetErrorMessage(errorCode);
                }
            }

            if (fields.Length > 2)
            {
                if (!string.IsNullOrEmpty(fields[2]))
                {
                    result.PaymentAmount = string.Copy(fields[2]);
                }
            }

            if (fields.Length > 3)
            {
                if (!string.IsNullOrEmpty(fields[3]))
                {
                    result.RRN = string.Copy(fields[3]);
                }
            }

            if (fields.Length > 4)
            {
                if (!string.IsNullOrEmpty(fields[4]))
                    result.Stan = string.Copy(fields[4]);
            }

            if (fields.Length > 5)
            {
                if (!string.IsNullOrEmpty(fields[5]))
                    result.DateTime = Convert.ToString(fields[5]);
            }

            if (fields.Length > 6)
            {
                if (!string.IsNullOrEmpty(fields[6]))
                    result.MerchantId = string.Copy(fields[6]);
            }

            if (fields.Length > 7)
            {
                if (!string.IsNullOrEmpty(fields[7]))
                    result.TerminalId = string.Copy(fields[7]);
            }

            if (fields.Length > 8)
            {
                if (!string.IsNullOrEmpty(fields[8]))
                    result.CardNumber = string.Copy(fields[8]);
            }

            if (fields.Length > 9)
            {
                // This id is what TryParseResponse uses to match the response to a pending
                // invoice. If it is left empty, no match is attempted.
                if (!string.IsNullOrEmpty(fields[9]))
                    result.MessageId = string.Copy(fields[9]);
            }

            isValid = true;
            return true;
        }

        /// <summary>
        /// Not finished yet: more bytes may still complete the frame, so isValid stays true while
        /// the result is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool IncompleteResponse(out bool isValid, out PosInterface.TransactionResult result)
        {
            isValid = true;
            result = null;
            return false;
        }

        /// <summary>
        /// Request-side counterpart of IncompleteResponse, with the same meaning for isValid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool IncompleteRequest(out bool isValid, out PosInterface.PosRequest request)
        {
            isValid = true;
            request = null;
            return false;
        }

        /// <summary>
        /// A definite rejection: isValid is false and no request is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool InvalidRequest(out bool isValid, out PosInterface.PosRequest request)
        {
            isValid = false;
            request = null;
            return false;
        }

        /// <summary>
        /// A definite rejection on the response side: isValid is false and no result is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool InvalidResponse(out bool isValid, out PosInterface.TransactionResult result)
        {
            isValid = false;
            result = null;
            return false;
        }

        /// <summary>
        /// Ids cycle through 1 to int.MaxValue - 1. When the counter reaches int.MaxValue it is
        /// reset to 1, so int.MaxValue itself is never returned and 0 appears only before the first
        /// call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static int NextMessageId()
        {
            messageCounter++;
            if (messageCounter == int.MaxValue)
                messageCounter = 1;
            return messageCounter;
        }

        /// <summary>
        /// After clearing, responses to earlier tracked requests still parse, but they no longer
        /// receive an invoice number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void ClearPendingInvoices()
        {
            pendingInvoices.Clear();
        }

        /// <summary>
        /// Runs once before any member is used, so the dictionary exists before the first Build or
        /// TryParseResponse call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] static PosMessageCodec()
        {
            messageCounter = 0;
            pendingInvoices = new Dictionary<int, string>();
        }
    }
}
