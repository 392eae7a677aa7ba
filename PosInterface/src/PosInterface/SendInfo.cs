/*
 * Sends a purchase request to a card terminal over a serial port or TCP and waits up to 60 seconds
 * for the reply, exposed to COM clients. A caller first picks the channel with
 * InitializeSerialSend or InitializeLANSend, then calls DoPayment, which goes through SendData to
 * SendViaSerialPort or SendViaLAN. Those methods busy-wait until the static FinalResult becomes
 * non-null. Receive code on other threads fills it through SetResult or SetErrorMsg: the serial
 * DataReceived handler, or SocketTerminal and SocketListener. The reply id, transaction type,
 * partial reply text and result are all static, so every instance shares one exchange at a time.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using PosInterface.SocketManager;
using System.Net;
using System.Linq;
using TelecomCommon.UtilityManagement;
using System.Threading;


namespace PosInterface
{

    /// <summary>
    /// ClassInterfaceType.None generates no class interface, so COM clients created through the
    /// ProgId or Guid reach the object only through the interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("PosInterface.SendInfo")]
    [Guid("22F49CAD-45CC-412D-BFFB-6CAE21F48515")]
    public class SendInfo : IsendInfo
    {
        /// <summary>
        /// Created for each LAN send; SendData's finally calls StopListening on it to close its
        /// sockets.
        /// </summary>
        SocketTerminal STerminal;

        /// <summary>
        /// Created for each serial send and closed and cleared in SendData's finally.
        /// </summary>
        SerialPort port;
        /// <summary>
        /// True when the Mono runtime type exists; it makes SendViaSerialPort poll the port itself.
        /// </summary>
        static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// Reply text assembled from received chunks until a whole frame is present; SendData
        /// clears it before each send.
        /// </summary>
        static string FinalRecievdMsg;
        /// <summary>
        /// Outcome of the current exchange. A non-null value ends the wait loops in the send
        /// methods, so it must be null when a send starts.
        /// </summary>
        static PaymentResult FinalResult;

        #region Fields

        /// <summary>
        /// Selects the request prefix in Data and is the only type SetResult parses; SendData sets
        /// it to Payment.
        /// </summary>
        static Enums.TransactionType TranType ;
        static int _Id;
        /// <summary>
        /// Every read adds 7 while the value is below 999999 and otherwise resets it to 1, so from
        /// 0 it gives 7, 14, …, 999999, then 1, 8, …. SetResult compares replies with _Id rather
        /// than this property, so only the value from the latest read matches, and any other read,
        /// such as through EndOfMessage, moves it on.
        /// </summary>
        private static int Id
        {
            get
            {
                 if(_Id < 999999)                   
                    _Id+=7;
                 else
                    _Id = 1;

                 return _Id;
            }
        }
        /// <summary>
        /// Request text under construction; null or empty makes the next read rebuild the prefix.
        /// </summary>
        private string _Data;
        private string Data {
        
            // Starts the text with "$PC", plus "BUY," for a payment, so the send methods' += puts
            // the fields after that prefix.
            get {
                if (string.IsNullOrEmpty(_Data))
                {
                    _Data = "$PC";
                    if (TranType == Enums.TransactionType.Payment)
                        _Data += "BUY,";
                }
                return _Data;
            }
            
            set { _Data = value; }
        }

        private string _EndOfMessage;
        /// <summary>
        /// Each read builds a trailer around a fresh id and so advances Id.
        /// </summary>
        private string EndOfMessage { get {
            _EndOfMessage = "," + Convert.ToString(Id) + ",*CheckSum" + Convert.ToString((char)13) + Convert.ToString((char)10);
            return _EndOfMessage;
        }}
       
        private string _SerialPortName;
        public string SerialPortName { 
            get { return _SerialPortName; }
            set { _SerialPortName = value; }
        }

        private int _BaudRate;
        public int BaudRate {
            get { return _BaudRate; }
            set { _BaudRate = value; }
        }

        private string _IpAdressStr;
        public string IpAdressStr
        {
            get { return _IpAdressStr; }
            // IPAddress.Parse runs before the string is stored, so an invalid or null address
            // throws and leaves both the string and IpAdd unchanged.
            set { 
                    IpAdd = IPAddress.Parse(value);
                    _IpAdressStr = value; 
            }
        }

        /// <summary>
        /// Parsed form of IpAdressStr that SendViaLAN hands to SocketTerminal.
        /// </summary>
        private IPAddress IpAdd;


        private int _PortNumber;
        public int PortNumber
        {
            get { return _PortNumber; }
            set { _PortNumber = value; }
        }

        /// <summary>
        /// Set by the Initialize methods; while it is None, SendData returns null and DoPayment
        /// reports that no reply arrived.
        /// </summary>
        private Enums.ComunicationType ComunicateType = Enums.ComunicationType.None;

        #endregion

        /// <summary>
        /// Reports any exception as a result with ErrorCode -1 and a message instead of throwing.
        /// The length check counts the characters of the decimal amount, so 999999999999 (12
        /// digits) passes and 1000000000000 fails, and a minus sign counts as one character. A null
        /// BillNumber ends in the general catch.
        /// </summary>
        public PaymentResult DoPayment(long PaymentAmount, string BillNumber,DateTime Date)
        {
            PaymentResult ReturnValue=null;
            try
            {
                PaymentResult TempValue = null;

                if (Convert.ToString(PaymentAmount).Length > 12 || BillNumber.Length > 12)
                    throw new CustomException("مبلغ ورودی و شماره فاکتور حداکثر 12 رقم می باشد");

                // SendData returns null only when no channel was chosen.
                TempValue = SendData(PaymentAmount, BillNumber, Date);
                if(TempValue == null)
                    throw new CustomException("پاسخی دريافت نشد");
                // Copies the fields into a new object so the shared static result can be cleared
                // before returning.
                ReturnValue = new PaymentResult();
                ReturnValue.ErrorCode = TempValue.ErrorCode;
                ReturnValue.ErrorMsg = TempValue.ErrorMsg;
                ReturnValue.PaymentAmount = TempValue.PaymentAmount;
                ReturnValue.RRN = TempValue.RRN;
                ReturnValue.Stan = TempValue.Stan;
                ReturnValue.DateTime = TempValue.DateTime;
                ReturnValue.MerchantId = TempValue.MerchantId;
                ReturnValue.TerminalId = TempValue.TerminalId;
                TempValue = null;
                // Clearing the shared result lets the next send's wait loop start empty; the catch
                // paths below leave it set, and the Initialize methods clear it too.
                FinalResult = null;

            }
            catch (CustomException ex)
            {
                // Validation and no-reply errors keep their own message.
                ReturnValue = new PaymentResult() { ErrorMsg = ex.Message, ErrorCode = -1 };
                return ReturnValue;
            }
            catch (Exception ex)
            {
                // Any other exception returns its message and stack trace to the caller.
                ReturnValue = new PaymentResult() { ErrorMsg = "خطا در دريافت اطلاعات.\n" + ex.Message + ex.StackTrace, ErrorCode = -1 };
                return ReturnValue;
            }
            
            return ReturnValue;
        }

        /// <summary>
        /// ارسال پیغام
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="BillNumber"></param>
        /// <param name="Date"></param>
        /// <returns></returns>
        private PaymentResult SendData(long PaymentAmount, string BillNumber, DateTime Date)
        {
            // Sets the shared state for a payment and dispatches to the chosen channel, releasing
            // that channel in finally. Exceptions from the channel methods, including their
            // timeout, become an error FinalResult that is then returned.
            try
            {
                // Must come first: Data's prefix and SetResult's parsing both depend on it.
                TranType = Enums.TransactionType.Payment;

                // Drops leftover chunks so reassembly starts with this request's reply.
                FinalRecievdMsg = string.Empty;

                if (ComunicateType == Enums.ComunicationType.SerialPort)
                    return SendViaSerialPort(PaymentAmount, BillNumber, Date);
                else if (ComunicateType == Enums.ComunicationType.LAN)
                    return SendViaLAN(PaymentAmount, BillNumber, Date);
                else
                    return null;
            }
            catch (CustomException ex)
            {
                FinalResult = new PaymentResult() { ErrorMsg = ex.Message, ErrorCode = -1 };
            }
            catch (Exception)
            {
                FinalResult = new PaymentResult() { ErrorMsg = "خطا در دريافت اطلاعات.", ErrorCode = -1 };
            }
            finally
            {
                // Closing the port ends the serial exchange. Stopping the terminal closes its
                // sockets, which makes reads still blocked on the send thread fail.
                if (ComunicateType == Enums.ComunicationType.SerialPort)
                {
                    if (port != null)
                    {
                        if (port.IsOpen)
                            port.Close();
                        port = null;
                    }
                }
                else if (ComunicateType == Enums.ComunicationType.LAN)
                {
                    if (STerminal != null)
                        STerminal.StopListening();
                }
            }
            return FinalResult;
        }

        /// <summary>
        /// تجزیه و تحلیل پیام دریافت شده
        /// </summary>
        internal static bool SetResult(byte[] RecievedData,int Len)
        {
            // Called with each received chunk by the serial handler, SocketListener and
            // SocketTerminal. It returns true to ask the socket reader for more data (null input,
            // or a reply not yet complete) and false once it has handled a reply or the type is
            // not a payment. The outcome itself travels through FinalResult.
            if (RecievedData == null)
                return true;

            PaymentResult RetValue = new PaymentResult();
            
            string RecievedMsg = System.Text.Encoding.ASCII.GetString(RecievedData, 0, Len);

            // A chunk is kept only if it starts with "$" or continues text that does, so anything
            // before the first "$" is dropped; a later "$" chunk is appended rather than starting
            // over.
            if (RecievedMsg.StartsWith("$"))
                FinalRecievdMsg += RecievedMsg;
            else if (!String.IsNullOrEmpty(FinalRecievdMsg) && FinalRecievdMsg.StartsWith("$"))
                FinalRecievdMsg += RecievedMsg;

            if (TranType == Enums.TransactionType.Payment)
            {
                // A reply counts as complete when it starts with "$POSBUY," and ends with CR LF,
                // for example shaped like "$POSBUY,00,15000,123,456,<time>,789,321,7,*4F\r\n".
                if (FinalRecievdMsg.StartsWith("$POSBUY,") && FinalRecievdMsg.EndsWith(Convert.ToString(Convert.ToChar(13)) + Convert.ToString(Convert.ToChar(10))))
                {
                    string ErrorMessage;
                    // For that example the split gives 10 fields: response code at 1, amount 2,
                    // RRN 3, Stan 4, time 5, merchant 6, terminal 7, the id at 8 and "*4F\r\n"
                    // last.
                    string[] SplittedString = FinalRecievdMsg.Split(new string[] { "," }, StringSplitOptions.None);
                    string CharBefore = FinalRecievdMsg.Substring(FinalRecievdMsg.Length - 2, 1);
                    string CharLast = FinalRecievdMsg.Substring(FinalRecievdMsg.Length - 1, 1);
                    if (CharBefore != Convert.ToString(Convert.ToChar(13)) || CharLast != Convert.ToString(Convert.ToChar(10)))
                    {
                        ErrorMessage = "خطا در دریافت پیغام";
                        FinalResult = new PaymentResult() { ErrorMsg = ErrorMessage, ErrorCode = -1 };
                    }
                    else
                    {
                        byte[] OrginalByteArray = Encoding.ASCII.GetBytes(FinalRecievdMsg);
                        int CheckSumstarterIndex;
                        int CheckSumEnterIndex;
                        byte[] CheckSumStarter = Encoding.ASCII.GetBytes("*");

                        // The first '*' and the first CR bound the two hex digits of the checksum.
                        CheckSumstarterIndex = OrginalByteArray.ToList().FindIndex(i => i == CheckSumStarter[0]);
                        CheckSumEnterIndex = OrginalByteArray.ToList().FindIndex(i => i == 13);

                        // With no '*' the index is -1 and the checksum test is skipped; index 0
                        // cannot occur because the text starts with "$".
                        if (CheckSumstarterIndex > 0)
                        {

                            // Covers the bytes after "$" up to the '*', the same span
                            // SetEndOfMessage XORs when sending.
                            List<byte> BodyList = OrginalByteArray.ToList().GetRange(1, CheckSumstarterIndex - 1);
                            byte CheckSum = MakeCheckSum(BodyList.ToArray());
                            string HEX = CheckSum.ToString("X2");

                            List<byte> ChecksumlList = OrginalByteArray.ToList().GetRange(CheckSumstarterIndex + 1, CheckSumEnterIndex - CheckSumstarterIndex - 1);
                            string ChecksumlString = Encoding.ASCII.GetString(ChecksumlList.ToArray());

                            // Compares uppercase hex text, so a reply carrying lowercase digits
                            // fails.
                            if (ChecksumlString != HEX)
                            {
                                ErrorMessage = "پيغام نا معتبر";
                                FinalResult = new PaymentResult() { ErrorMsg = ErrorMessage, ErrorCode = -1 };
                                return false;
                            }
                        }

                        // The id is the second-to-last field. A reply for another id returns false
                        // without setting FinalResult, so the send loop keeps waiting.
                        string RecievedId = SplittedString[SplittedString.Length - 2];

                        if (Convert.ToUInt32(RecievedId) != _Id) { return false; }

                        // A field is data only when it stands before the message id and the
                        // checksum, the last two fields.
                        if (SplittedString.Length > 3)
                        {
                            if (!String.IsNullOrEmpty(SplittedString[1]))
                            {
                                // The response code becomes ErrorCode, and GetMsg supplies its
                                // text; "00" gives 0.
                                RetValue.ErrorCode = Convert.ToInt32(SplittedString[1]);
                                RetValue.ErrorMsg = GetMsg(Convert.ToInt32(SplittedString[1]));
                            }
                        }
                        if (SplittedString.Length > 4)
                        {
                            if (!String.IsNullOrEmpty(SplittedString[2]))
                                RetValue.PaymentAmount = Convert.ToInt64(SplittedString[2]);

                        }
                        if (SplittedString.Length > 5)
                        {
                            if (!String.IsNullOrEmpty(SplittedString[3]))
                            {
                                RetValue.RRN = Convert.ToInt64(SplittedString[3]);
                                // A zero or negative RRN marks the payment failed whatever the
                                // response code said. The checks below do the same for Stan, time,
                                // merchant and terminal, each overriding the earlier ErrorCode
                                // with -1 and the general failure text.
                                if (RetValue.RRN <= 0)
                                {
                                    RetValue.ErrorCode = -1;
                                    RetValue.ErrorMsg = "تراکنش نا موفق";
                                }
                            }
                        }
                        if (SplittedString.Length > 6)
                        {
                            if (!String.IsNullOrEmpty(SplittedString[4]))
                                RetValue.Stan = Convert.ToInt64(SplittedString[4]);
                            // This test runs whether or not the Stan field was empty.
                            if (RetValue.Stan <= 0)
                            {
                                RetValue.ErrorCode = -1;
                                RetValue.ErrorMsg = "تراکنش نا موفق";
                            }
                        }
                        if (SplittedString.Length > 7)
                        {
                            if (!String.IsNullOrEmpty(SplittedString[5]))
                                RetValue.DateTime = Convert.ToString(SplittedString[5]);

                            // A time starting with "0" counts as a failed transaction.
                            if (RetValue.DateTime.StartsWith("0"))
                            {
                                RetValue.ErrorCode = -1;
                                RetValue.ErrorMsg = "تراکنش نا موفق";
                            }
                        }
                        if (SplittedString.Length > 8)
                        {
                            if (!String.IsNullOrEmpty(SplittedString[6]))
                                RetValue.MerchantId = Convert.ToInt64(SplittedString[6]);
                            if (RetValue.MerchantId <= 0)
                            {
                                RetValue.ErrorCode = -1;
                                RetValue.ErrorMsg = "تراکنش نا موفق";
                            }
                        }
                        if (SplittedString.Length > 9)
                        {
                            if (!String.IsNullOrEmpty(SplittedString[7]))
                                RetValue.TerminalId = Convert.ToInt64(SplittedString[7]);
                            if (RetValue.TerminalId <= 0)
                            {
                                RetValue.ErrorCode = -1;
                                RetValue.ErrorMsg = "تراکنش نا موفق";
                            }
                        }

                        // Set only after every field is checked; the waiting send loop reads it
                        // from another thread.
                        FinalResult = RetValue;
                    }
                    // Returning false after a complete reply, passed or failed, stops the socket
                    // reader.
                    return false;
                }
                else
                    return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Lets receive code on other threads end the current wait with an error text.
        /// </summary>
        internal static void SetErrorMsg(string str)
        {
            FinalResult = new PaymentResult() { ErrorCode = -1, ErrorMsg = str };
        }

        /// <summary>
        /// Builds the year as is, then two-digit month, day, hour, minute and second, so month 3
        /// becomes "03".
        /// </summary>
        private string SetDateTimeFormat(DateTime dateTime)
        {
            return dateTime.Year.ToString() +
                dateTime.Month.ToString().PadLeft(2, '0') +
                dateTime.Day.ToString().PadLeft(2, '0') +
                dateTime.Hour.ToString().PadLeft(2, '0') +
                dateTime.Minute.ToString().PadLeft(2, '0') +
                dateTime.Second.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Maps the terminal's response code to a message; any code not listed, such as 1, gets the
        /// general failure text.
        /// </summary>
        private static string GetMsg(int ErrorCode)
        {
            if (ErrorCode == 0)
                return "تراکنش موفق";
            else if (ErrorCode == 3)
                return "پذیرنده فروشگاهی نا معتبر";
            else if (ErrorCode == 777)
                return "زمان انتظار به اتمام رسيد";
            else if (ErrorCode == 5)
                return "از انجام تراکنش صرف نظر شد";
            else if (ErrorCode == 6)
                return "بروز خطا";
            else if (ErrorCode == 12)
                return "تراکنش نا معتبر";
            else if (ErrorCode == 51)
                return "موجودي کافي نمي باشد";
            else if (ErrorCode == 55)
                return "رمز کارت نامعتبر است";
            else if (ErrorCode == 56)
                return "کارت نامعتبر است";
            else if (ErrorCode == 61)
                return "مبلغ تراکنش بيش از حد مجاز مي باشد";
            else if (ErrorCode == 84)
                return "بانک صادر کننده کارت پاسخ نميدهد";
            else
                return "تراکنش نا موفق";
        }
        /// <summary>
        /// Reads a year-month-day-hour-minute-second string at fixed offsets; input shorter than 14
        /// characters makes Substring throw, and parts out of range make the DateTime constructor
        /// throw.
        /// </summary>
        private static DateTime GetDateTime(String YYYYMMDDHHMMSS)
        {
            return new DateTime(
                 Convert.ToInt32(YYYYMMDDHHMMSS.Substring(0, 4)),
                 Convert.ToInt32(YYYYMMDDHHMMSS.Substring(4, 2)),
                 Convert.ToInt32(YYYYMMDDHHMMSS.Substring(6, 2)),
                 Convert.ToInt32(YYYYMMDDHHMMSS.Substring(8, 2)),
                 Convert.ToInt32(YYYYMMDDHHMMSS.Substring(10, 2)),
                 Convert.ToInt32(YYYYMMDDHHMMSS.Substring(12, 2)));
        }

        /// <summary>
        /// XOR of all bytes. Taking the first byte as the start gives the same value as starting
        /// from 0, and an empty array returns 0. For "AB", 0x41 ^ 0x42 = 0x03, sent as "03".
        /// </summary>
        private static byte MakeCheckSum(Byte[] OriginalData)
        {
            int j = 0;
            Byte CheckSum = 0;
            foreach (Byte b in OriginalData)
            {
                if (j == 0) CheckSum = b;
                else CheckSum ^= b;

                j++;
            }
            return CheckSum;
        }

        /// <summary>
        /// Frames a request. For "$PCBUY,15000,42,&lt;time&gt;" with next id 7 it XORs
        /// "PCBUY,15000,42,&lt;time&gt;,7," and returns "$" plus that text, "*", two hex digits and
        /// CR LF. It reads Id once, which fixes the id SetResult expects back.
        /// </summary>
        private byte[] SetEndOfMessage(string strData)
        {
            if (strData.StartsWith("$"))
            {
                // The leading "$" is removed so it stays out of the checksum and is added back
                // once below.
                strData = strData.Substring(1, strData.Length - 1);
            }
            string SequanceNumber = "," + Convert.ToString(Id) + ",";
            strData += SequanceNumber;
            byte[] OriginalData = Encoding.ASCII.GetBytes(strData);
            byte CheckSum = MakeCheckSum(OriginalData);
            string HEX = CheckSum.ToString("X2");

            var CheckSumString = Encoding.ASCII.GetBytes(HEX);
            var startofMsg = Encoding.ASCII.GetBytes("$");
            var CheckSumStarter = Encoding.ASCII.GetBytes("*");
            var endofMsg = Encoding.ASCII.GetBytes(Convert.ToString((char)13) + Convert.ToString((char)10));

            List<byte> TempBuffer = new List<byte>();
            TempBuffer.AddRange(startofMsg);
            TempBuffer.AddRange(OriginalData);
            TempBuffer.AddRange(CheckSumStarter);
            TempBuffer.AddRange(CheckSumString);
            TempBuffer.AddRange(endofMsg);

            OriginalData = TempBuffer.ToArray();

            return OriginalData;
        }

        /// <summary>
        /// توقف ارسال داده
        /// </summary>
        private void StopSending()
        {
            // Setting FinalResult ends any running wait loop with this error.
            FinalResult = new PaymentResult() { ErrorCode = -1, ErrorMsg = "توقف ارسال داده" };
        }

        /// <summary>
        /// ارسال داده از طریق پورت سریال
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="BillNumber"></param>
        /// <param name="Date"></param>
        /// <returns></returns>
        private PaymentResult SendViaSerialPort(long PaymentAmount, string BillNumber, DateTime Date)
        {
            // Opens the port, writes one framed request and spins until a receive path sets
            // FinalResult or 60000 ms pass. A timeout throws CustomException, which SendData turns
            // into the result, and SendData also closes the port.
            CsTimer tmr = new CsTimer(60000);

            try
            {
                TranType = Enums.TransactionType.Payment;

                // An empty port name picks the first port the system reports.
                port = SerialPortManager.Port.CreatePort(SerialPortName, BaudRate);
                // The handler is attached before the request goes out, so it is in place when the
                // reply arrives.
                port.DataReceived += new SerialDataReceivedEventHandler(Port_DataRecieved);
                // Reading Data first yields the prefix, giving for example "$PCBUY,15000,42,"
                // followed by the 14-digit time.
                Data += Convert.ToString(PaymentAmount) + "," + BillNumber + "," + SetDateTimeFormat(Date);

                byte[] data = SetEndOfMessage(Data);
                // Resetting Data makes the next request rebuild its prefix instead of appending to
                // this one.
                Data = null;

                if (!port.IsOpen)
                    port.Open();
                port.Write(data, 0, data.Count());

                tmr.Start();

                int wait = 0;
                // Busy-waits without sleeping; the timer stays active from Start until finally
                // stops it.
                while (FinalResult == null && tmr.isActive() && !tmr.isTimeOut())
                {
                    wait++;
                    // Mono never raises DataReceived, so there the reply is read here.
                    if (IsMono && port.BytesToRead > 0) Port_DataRecieved(port, null);
                }

                if (FinalResult == null)
                {
                    throw new CustomException("پاسخی از مرکز دريافت نشد.");
                }
                return FinalResult;
            }
            catch (CustomException ex)
            {
                throw ex;
            }
            finally
            {
                tmr.Stop();
            }
        }

        /// <summary>
        /// Opens the port if needed, spins until bytes are waiting, then reads them into a buffer
        /// sized from the count waiting.
        /// </summary>
        private byte[] readPort(SerialPort CurrentPort)
        {
            if (!CurrentPort.IsOpen)
                CurrentPort.Open();

            int wait = 0;
            while (CurrentPort.BytesToRead == 0)
            {
                wait++;
            }

            byte[] Buffer = new byte[CurrentPort.BytesToRead];
            CurrentPort.Read(Buffer, 0, CurrentPort.BytesToRead);

            return Buffer;
        }

        /// <summary>
        /// رسیدن داده به پورت سریال
        /// </summary>
        void Port_DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            // Takes whatever bytes are buffered when the event fires, so a reply may come over
            // several calls that SetResult joins. Its return value is not needed because
            // completion shows in FinalResult. The event args are not used, which lets the Mono
            // loop pass null.
            try
            {
                int RecievedLen = 0;
                SerialPort CurrentPort = (SerialPort)sender;

                if (!CurrentPort.IsOpen)
                    CurrentPort.Open();
                RecievedLen = CurrentPort.BytesToRead;
                byte[] RecievedBuffer = new byte[RecievedLen];

                CurrentPort.Read(RecievedBuffer, 0, RecievedLen);

                SetResult(RecievedBuffer, RecievedLen);
            }
            catch (Exception ex)
            {
                // Raised on the port's own thread: the failure becomes the result the send waits for.
                SetErrorMsg(ex.Message);
            }
        }

        /// <summary>
        /// ارسال داده از طریق شبکه
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="BillNumber"></param>
        /// <param name="Date"></param>
        /// <returns></returns>
        private PaymentResult SendViaLAN(long PaymentAmount, string BillNumber, DateTime Date)
        {
            Thread t = null;
            // Runs SocketTerminal.SendRequest on its own thread, since that call blocks through
            // connect, accept and receive, while this thread polls FinalResult for up to 60000 ms.
            // The finally aborts that thread, and SendData then closes the terminal's sockets.
            CsTimer tmr = new CsTimer(60000);
            try
            {
                Data += Convert.ToString(PaymentAmount) + "," + BillNumber + "," + SetDateTimeFormat(Date);

                // Built before Data is reset; the thread uses this buffer, not Data.
                byte[] buffer = SetEndOfMessage(Data);
          
                STerminal = new SocketTerminal();
                STerminal.TerminalTranType = Enums.TransactionType.Payment;

                // The delegate reads STerminal, IpAdd and PortNumber when it runs.
                t = new Thread(
                    delegate()
                    {
                        STerminal.SendRequest(IpAdd, PortNumber, buffer);
                    });
                t.Start();

                Data = null;

                tmr.Start();

                int wait = 0;
                while (FinalResult == null && tmr.isActive() && !tmr.isTimeOut())
                {
                    wait++;
                }

                if (FinalResult == null)
                {
                    throw new CustomException("پاسخی از مرکز دريافت نشد.");
                }

                return FinalResult;
            }
            catch (CustomException ex)
            {
                throw ex;
            }
            finally
            {
                if (t != null)
                {
                    t.Abort();
                    t = null;
                }
                tmr.Stop();
            }
        }

        /// <summary>
        /// Must be called before DoPayment to pick the serial channel; it also clears any leftover
        /// result.
        /// </summary>
        public void InitializeSerialSend(string SerialPortName, int BaudRate)
        {
            FinalResult = null;
            this.SerialPortName = SerialPortName;
            this.BaudRate = BaudRate;
            ComunicateType = Enums.ComunicationType.SerialPort;
        }

        /// <summary>
        /// Clears the result, then parses the address, so an invalid string throws before the port
        /// number or channel change.
        /// </summary>
        public void InitializeLANSend(string IpAddressStr, int PortNumber)
        {
            FinalResult = null;
            IpAdressStr = IpAddressStr;
            this.PortNumber = PortNumber;
            ComunicateType = Enums.ComunicationType.LAN;

        }
    }

    /// <summary>
    /// Dual COM interface; late-bound clients call members by these DispId numbers, so they must
    /// stay fixed.
    /// </summary>
    [Guid("2925A44F-5EA7-46AC-9EFE-07F8463C0D8E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IpaymentResult
    {
        [DispId(2)]
        Enums.TransactionType TranType { get; set; } 
        [DispId(3)]
        int ErrorCode { get; set; }
        [DispId(4)] 
        string ErrorMsg { get; set; }
        [DispId(5)]
        long PaymentAmount { get; set; }
        [DispId(6)]
        long RRN { get; set; }
        [DispId(7)]
        long Stan { get; set; }
        [DispId(8)]
        string DateTime { get; set; }
        [DispId(9)]
        long MerchantId { get; set; } 
        [DispId(10)]
        long TerminalId { get; set; }
        [DispId(12)]
        string ToString();
    }
}
