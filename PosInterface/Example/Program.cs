// A till paying through PosInterface.dll: LAN or serial, then DoPayment, then the result.
//   mono PayExample.exe lan <ip> <port> <amount> [bill]
//   mono PayExample.exe serial <port name> <baud rate> <amount> [bill]
using System;
using PosInterface;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: PayExample lan <ip> <port> <amount> [bill] | serial <port name> <baud rate> <amount> [bill]");
            return 2;
        }
        var send = new SendInfo();
        if (args[0] == "serial") send.InitializeSerialSend(args[1], int.Parse(args[2]));
        else send.InitializeLANSend(args[1], int.Parse(args[2]));

        PaymentResult result = send.DoPayment(long.Parse(args[3]), args.Length > 4 ? args[4] : "", DateTime.Now);
        Console.WriteLine(result);
        return result.ErrorCode == 0 ? 0 : 1;
    }
}
