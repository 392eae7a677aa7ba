/*
 * Creates, without opening, a serial port at 8 data bits, no parity and one stop bit for
 * SendViaSerialPort, which opens it; SendData closes it.
 */
using System;
using System.IO.Ports;

namespace SerialPortManager
{
    class Port
    {
       /// <summary>
       /// An empty name falls back to the first name GetPortNames returns, and when there is none
       /// it throws CustomException. The default baud applies only when a caller leaves it out.
       /// </summary>
       public static SerialPort CreatePort(string PortName, int BuadRate = 115200)
       {
           try
           {
               if (String.IsNullOrEmpty(PortName))
               {
                   string[] PortArray = SerialPort.GetPortNames();
                   if (PortArray.Length == 0)
                       throw new PosInterface.CustomException("پورت سریال یافت نشد");
                   PortName = PortArray[0];
               }
               SerialPort port = new SerialPort(PortName, BuadRate, Parity.None, 8, StopBits.One);

               return port;
           }
           
           catch (UnauthorizedAccessException unAuthEx)
           {
               throw unAuthEx;
           }
           catch (System.IO.IOException ioEx)
           {
               throw ioEx;
           }
           catch (ArgumentException argEx)
           {
               throw argEx;
           }
           catch (Exception ex)
           {
               throw ex;
           }
       }
    }
}
