using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using PosInterface;
using Xunit;

namespace TelviZo.Tests
{
    /// <summary>PosInterface.dll as a till uses it: SendInfo over LAN and serial, and the reply rules.</summary>
    [Collection(SendInfoState)]
    public class PosInterfaceTests
    {
        /// <summary>SendInfo keeps its reply in statics, so its users run one at a time.</summary>
        public const string SendInfoState = "SendInfo statics";

        [Fact]
        public void Lan_payment_is_approved_or_declined_by_the_reader()
        {
            using (StandIn.Reader(4102))
            {
                var send = new SendInfo();
                send.InitializeLANSend("127.0.0.1", 4102);
                PaymentResult paid = send.DoPayment(12000, "77", DateTime.Now);
                Assert.Equal(0, paid.ErrorCode);
                Assert.Equal(12000, paid.PaymentAmount);
                Assert.True(paid.RRN > 0 && paid.Stan > 0 && paid.TerminalId == 10000001);

                // The reader takes its port back once the till's reply listener has closed.
                System.Threading.Thread.Sleep(200);
                send.InitializeLANSend("127.0.0.1", 4102);
                PaymentResult declined = send.DoPayment(14000, "78", DateTime.Now);
                // A second payment of 14000 is declined by the reader with code 51.
                Assert.Equal(51, declined.ErrorCode);
            }
        }

        [Fact]
        public void An_amount_over_twelve_digits_is_refused_before_sending()
        {
            var send = new SendInfo();
            // 1234567890123 has 13 digits, one more than 12. Nothing listens at the address, so
            // the test relies on the refusal coming before any connection; the library's own
            // message is checked verbatim.
            send.InitializeLANSend("127.0.0.3", 4999);
            var r = send.DoPayment(1234567890123, "1", DateTime.Now);
            Assert.Equal(-1, r.ErrorCode);
            Assert.Equal("مبلغ ورودی و شماره فاکتور حداکثر 12 رقم می باشد", r.ErrorMsg);
        }

        static readonly Type Send = typeof(SendInfo);
        /// <summary>
        /// Reads and writes private static fields by name. If a field is renamed, GetField returns
        /// null and the test throws.
        /// </summary>
        static object Field(string name) => Send.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        static void SetField(string name, object value) => Send.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

        /// <summary>
        /// Frames the body as "$body*checksum\r\n", passes the bytes and their length to the
        /// private SetResult, and returns its bool.
        /// </summary>
        static bool Feed(string body, string checksum)
        {
            var bytes = Encoding.ASCII.GetBytes("$" + body + "*" + checksum + "\r\n");
            return (bool)Send.GetMethod("SetResult", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { bytes, bytes.Length });
        }

        /// <summary>
        /// The checksum is the XOR of every ASCII byte of the body, written as two upper-case hex
        /// digits. For "AB", 0x41 ^ 0x42 = 0x03, giving "03".
        /// </summary>
        static string Xor(string s)
        {
            byte x = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(s)) x ^= b;
            return x.ToString("X2");
        }

        [Fact]
        public void A_reply_with_a_wrong_checksum_or_another_message_id_is_not_taken()
        {
            {
                SetField("TranType", Enums.TransactionType.Payment);
                // The expected message id is 21, matching the ninth comma-separated field of body.
                SetField("_Id", 21);
                const string body = "POSBUY,0,5000,123,45,20261213120000,200000001,10000001,21,";

                SetField("FinalRecievdMsg", ""); SetField("FinalResult", null);
                // A checksum of "00" is wrong for this body. FinalResult becomes an error result
                // carrying the library's own invalid-message text.
                Assert.False(Feed(body, "00"));
                Assert.Equal("پيغام نا معتبر", ((PaymentResult)Field("FinalResult")).ErrorMsg);

                const string other = "POSBUY,0,5000,123,45,20261213120000,200000001,10000001,28,";
                SetField("FinalRecievdMsg", ""); SetField("FinalResult", null);
                // The checksum is right but the id 28 is not 21, so the reply is ignored and
                // FinalResult stays null.
                Assert.False(Feed(other, Xor(other)));
                Assert.Null(Field("FinalResult"));

                SetField("FinalRecievdMsg", ""); SetField("FinalResult", null);
                // With checksum and id both matching, the reply is parsed and RRN 123 is taken
                // from the fourth field. SetResult returns false in all three cases, so acceptance
                // is judged from FinalResult.
                Assert.False(Feed(body, Xor(body)));
                var ok = (PaymentResult)Field("FinalResult");
                Assert.Equal(0, ok.ErrorCode);
                Assert.Equal(123, ok.RRN);
                // Clearing the static keeps this result from reaching the next test in the
                // collection.
                SetField("FinalResult", null);
            }
        }

        [Fact]
        public void A_twelve_digit_reference_is_read()
        {
            SetField("TranType", Enums.TransactionType.Payment);
            SetField("_Id", 35);
            // 123456789012 is larger than int.MaxValue, so reading it back whole shows RRN is
            // parsed as a long.
            const string longRrn = "POSBUY,0,5000,123456789012,45,20261213120000,200000001,10000001,35,";
            SetField("FinalRecievdMsg", ""); SetField("FinalResult", null);
            Feed(longRrn, Xor(longRrn));
            Assert.Equal(123456789012L, ((PaymentResult)Field("FinalResult")).RRN);
            SetField("FinalResult", null);
        }

        [Fact]
        public void Serial_payment_over_a_pseudo_terminal_pair()
        {
            string dir = Path.Combine(Path.GetTempPath(), "telvizo-tty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string till = Path.Combine(dir, "till"), reader = Path.Combine(dir, "reader");
            // socat links two pseudo-terminals and exposes them at the till and reader paths.
            using (var cable = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={till} pty,raw,echo=0,link={reader}") { UseShellExecute = false }))
            {
                // Killing socat in finally keeps it from outliving a failed test.
                try
                {
                    // Waits up to 100 × 50 ms = 5 seconds for the reader link to appear.
                    for (int i = 0; i < 100 && !File.Exists(reader); i++) System.Threading.Thread.Sleep(50);
                    using (new StandIn("CardReader.exe", "--serial " + reader, "serial line"))
                    {
                        var psi = new ProcessStartInfo("mono", $"PayExample.exe serial {till} 115200 12000 5")
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                        };
                        // Preloads the native stub from the repository's stubs folder into the
                        // mono process. The path is resolved relative to the test output folder.
                        psi.EnvironmentVariables["LD_PRELOAD"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            "../../../../stubs/native/libptymodem.so"));
                        using (var example = Process.Start(psi))
                        {
                            // Output is read to the end before WaitForExit, so a full pipe cannot
                            // block the child process.
                            string output = example.StandardOutput.ReadToEnd();
                            example.WaitForExit();
                            Assert.StartsWith("ErrorCode=0 ", output);
                            Assert.Contains("PaymentAmount=12000", output);
                        }
                    }
                }
                finally { cable.Kill(); }
            }
        }

        [Fact]
        public void Encode_gives_the_windows_1256_bytes()
        {
            // The expected string holds each encoded byte as one char. The space and the digit
            // pass through unchanged.
            Assert.Equal("\u00D3\u00E1\u00C7\u00E3 1", CsWindows1256Encoder.encode("سلام 1"));
        }
    }
}
