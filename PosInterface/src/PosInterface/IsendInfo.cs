/*
 * Declares a dual COM interface, reachable through both early binding and IDispatch, through which
 * a client sets serial or LAN connection parameters and asks the acquiring host for a payment
 * transaction, getting a PaymentResult back.
 */
using System;
using System.Runtime.InteropServices;


namespace PosInterface
{
    /// <summary>
    /// 与收单主机进行交易通讯所需的信息
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("37DB8CFE-C76F-496A-A4A3-3B56AAF12026")]
    public interface IsendInfo
    {
        #region Method

        /// <summary>
        /// 与主机交易通讯，包括：消费
        /// </summary>
        /// <returns>交易返回结果结构</returns>
        [DispId(1)]
        PaymentResult DoPayment(long PaymentAmount, String BillNumber, DateTime Date);

        /// <summary>
        /// 设置串口参数
        /// </summary>
        /// <param name="SerialPortName">串口号</param>
        /// <param name="BaudRate">波特率</param>
        [DispId(6)]
        void InitializeSerialSend(string SerialPortName, int BaudRate);

        /// <summary>
        /// 设置LAN参数
        /// </summary>
        /// <param name="IpAddressStr">IP地址</param>
        /// <param name="PortNumber">端口号</param>
        [DispId(7)]
        void InitializeLANSend(String IpAddressStr, int PortNumber);

        #endregion


        #region "Properties"

        /// <summary>
        /// Dispatch IDs 2 to 5 sit between DoPayment's 1 and the initializers' 6 and 7; late-bound
        /// callers look members up by these numbers, so renumbering them breaks existing COM
        /// clients.
        /// </summary>
        [DispId(2)]
        string SerialPortName { get; set; }

        [DispId(3)]
        int BaudRate { get; set; }

        [DispId(4)]
        string IpAdressStr { get; set; }

        [DispId(5)]
        int PortNumber { get; set; }

        #endregion

    }
}
