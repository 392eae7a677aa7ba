using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TelviZo.Drivers;
using TelviZo.Logging;
using TelviZo.Pos;
using Xunit;

namespace TelviZo.Tests
{
    /// <summary>Each PSP's real driver, wired as the console host wires it, against the card reader stand-in.</summary>
    [Collection(PosInterfaceTests.SendInfoState)]
    public class PosDriverTests
    {
        /// <summary>
        /// Builds a fresh bridge from the same factories Program uses, with a file logger under the
        /// temporary folder and English messages.
        /// </summary>
        static Bridge Start() => new Bridge(Program.PosFactories(new FileLogger(System.IO.Path.GetTempPath() + "telvizo-test-logs", true), "en"));

        [Theory]
        [InlineData("AP")]
        [InlineData("PARSIAN")]
        [InlineData("NOVIN")]
        [InlineData("IRAN_KISH")]
        [InlineData("BEH_PARDAKHTE_MELLAT")]
        [InlineData("SEP")]
        public void A_payment_is_approved_and_another_declined_by_the_reader(string psp)
        {
            // Mellat's SDK takes the port as a short.
            int port = psp == "SEP" ? SSP1126.PcPos.Infrastructure.PcPosFactory.ReaderPort : 4101;
            using (StandIn.Reader(port))
            using (var b = Start())
            {
                // merchantCode and terminalNumber go along for the drivers that take them.
                // terminalNumber comes back as terminalId on the payment.
                Assert.True((bool)b.Post("pos/init", new { psp, terminalId = 1, ip = "127.0.0.1", port, merchantCode = "m1", terminalNumber = "10000001" }).Body["ok"]);

                var (status, paid) = b.Post("pos/transaction", new { psp, terminalId = 1, amount = 12000, orderCode = 1 });
                Assert.Equal(200, status);
                Assert.True((bool)paid["success"], paid.ToString());
                Assert.Equal("12,000", (string)paid["amount"]);
                // A non-empty reference shows the approval reply was parsed, not just that the
                // call returned.
                Assert.False(string.IsNullOrEmpty((string)paid["reference"]));
                Assert.Equal("10000001", (string)paid["terminalId"]);

                var (_, declined) = b.Post("pos/transaction", new { psp, terminalId = 1, amount = 14000, orderCode = 2 });
                Assert.False((bool)declined["success"], declined.ToString());
                Assert.Equal("14,000", (string)declined["amount"]);
            }
        }

        [Fact]
        public void Sep_status_asks_the_reader()
        {
            using (var b = Start())
            {
                b.Post("pos/init", new { psp = "SEP", terminalId = 1, ip = "127.0.0.1" });
                Assert.False((bool)b.Get("pos/status?psp=SEP&terminalId=1").Body["online"]);
                using (StandIn.Reader(SSP1126.PcPos.Infrastructure.PcPosFactory.ReaderPort))
                    Assert.True((bool)b.Get("pos/status?psp=SEP&terminalId=1").Body["online"]);
            }
        }

        [Theory]
        [InlineData("PARSIAN", PosMsg.ReaderBusy)]
        [InlineData("BEH_PARDAKHTE_MELLAT", PosMsg.SocketDisconnected)]
        [InlineData("SEP", PosMsg.ReaderUnreachable)]
        public void An_unreachable_reader_fails_the_payment_the_way_each_driver_words_it(string psp, PosMsg expected)
        {
            using (var b = Start())
            {
                // Nothing listens on 127.0.0.3.
                b.Post("pos/init", new { psp, terminalId = 1, ip = "127.0.0.3", port = 4999 });
                var (_, r) = b.Post("pos/transaction", new { psp, terminalId = 1, amount = 1000 });
                Assert.False((bool)r["success"]);
                // The message text has the reader's IP filled in as its first format argument.
                Assert.Equal(string.Format(PosStrings.Get(expected, "en"), "127.0.0.3"), (string)r["message"]);
            }
        }

        [Fact]
        public void An_unreachable_ap_or_iran_kish_reader_fails_with_the_library_message()
        {
            using (var b = Start())
            {
                b.Post("pos/init", new { psp = "AP", terminalId = 1, ip = "127.0.0.3", port = 4999 });
                var (_, ap) = b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 1000 });
                Assert.False((bool)ap["success"]);
                // The AP driver exposes the library's errorCode of -1 under raw.
                Assert.Equal(-1, (int)ap["raw"]["errorCode"]);

                b.Post("pos/init", new { psp = "IRAN_KISH", terminalId = 1, ip = "127.0.0.3", port = 4999, merchantCode = "m" });
                var (_, kish) = b.Post("pos/transaction", new { psp = "IRAN_KISH", terminalId = 1, amount = 1000 });
                Assert.False((bool)kish["success"]);
                // The IRAN_KISH driver passes the library's message through, and that message
                // begins with "Exception : ".
                Assert.StartsWith("Exception : ", (string)kish["message"]);
            }
        }

        [Theory]
        [InlineData("SEP", PosMsg.ReaderReplyUnreadable)]
        [InlineData("BEH_PARDAKHTE_MELLAT", PosMsg.ErrorOther)]
        public void An_unreadable_reply_is_not_taken_for_a_decline(string psp, PosMsg expected)
        {
            int port = SSP1126.PcPos.Infrastructure.PcPosFactory.ReaderPort;
            var garbage = new TcpListener(IPAddress.Parse("127.0.0.2"), port);
            garbage.Start();
            // The background thread cannot keep the test process alive if no connection ever
            // arrives.
            var server = new Thread(() =>
            {
                using (var c = garbage.AcceptTcpClient())
                {
                    // Reading one byte waits until the driver has sent its request before the junk
                    // reply goes out.
                    c.GetStream().ReadByte();
                    var bytes = Encoding.ASCII.GetBytes("#@!\n");
                    c.GetStream().Write(bytes, 0, bytes.Length);
                }
            }) { IsBackground = true };
            server.Start();
            // Stopping the listener in finally frees the port even when an assertion fails, so
            // later tests can bind it.
            try
            {
                using (var b = Start())
                {
                    b.Post("pos/init", new { psp, terminalId = 1, ip = "127.0.0.2", port });
                    var (_, r) = b.Post("pos/transaction", new { psp, terminalId = 1, amount = 1000 });
                    Assert.False((bool)r["success"]);
                    // SEP reports ReaderReplyUnreadable and BEH_PARDAKHTE_MELLAT reports
                    // ErrorOther. The test expects each driver's own message, not a decline.
                    Assert.Equal(PosStrings.Get(expected, "en"), (string)r["message"]);
                }
            }
            finally { garbage.Stop(); }
        }
    }
}
