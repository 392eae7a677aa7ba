/*
 * Nests the communication-channel and transaction-kind enums in a class exposed to COM with a dual
 * interface.
 */
using System.Runtime.InteropServices;

namespace PosInterface
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Enums{
        public enum ComunicationType{ None=0, SerialPort=1, LAN=2 }
        public enum TransactionType { Payment=1, Bill=2}
    }
}
