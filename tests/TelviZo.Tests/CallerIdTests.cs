/*
 * Checks caller ID at three levels. PhoneNumberFixer normalises raw numbers with a city code, and
 * PosCallerIdStateMachine turns per-line device messages into call events. The third level is the
 * driver host run as a separate process. The state machine takes the current time as an argument,
 * so tests reach ring timeouts by passing times later than T0 instead of sleeping. The end-to-end
 * test appends lines to two event files named by environment variables and reads the resulting
 * events, in order, from the bridge's stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TelviZo.CallerId;
using TelviZo.Drivers;
using Xunit;

namespace TelviZo.Tests
{
    public class CallerIdTests
    {
        /// <summary>
        /// A 10-digit number starting with 9 gains a leading 0, and a 7- or 8-digit local number
        /// gets the city code in front. An empty city code leaves a local number alone, separators
        /// are stripped, and a leading + is dropped.
        /// </summary>
        [Theory]
        [InlineData("9121234567", "021", "09121234567")]   // mobile without its 0
        [InlineData("88776655", "021", "02188776655")]     // local, 8 digits
        [InlineData("7654321", "031", "0317654321")]       // local, 7 digits
        [InlineData("88776655", "", "88776655")]           // no city code known
        [InlineData("021-8877 6655", "021", "02188776655")] // already whole, digits only
        [InlineData("+98 912 123 4567", "021", "989121234567")]
        public void Phone_numbers_are_fixed(string raw, string cityCode, string expected)
        {
            Assert.Equal(expected, PhoneNumberFixer.Fix(raw, cityCode));
        }

        /// <summary>
        /// A fixed base time makes every timestamp passed to Handle and CheckRingTimeouts exact, so
        /// durations and timeout edges can be asserted.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 12, 13, 10, 0, 0);

        [Fact]
        public void An_answered_call_starts_and_ends_with_its_duration()
        {
            var sm = new PosCallerIdStateMachine("021");
            Assert.Equal(CallerIdEventType.Incoming, sm.Handle(1, "CID=88776655", T0).Single().event_type);
            sm.Handle(1, "RING", T0);
            // Two RING messages give count_ring 2, and the number is reported with the 021 city
            // code in front.
            var ring = sm.Handle(1, "RING", T0.AddSeconds(4)).Single();
            Assert.Equal((CallerIdEventType.Ringing, 2, "02188776655"), (ring.event_type, ring.count_ring, ring.phone_number));

            var start = sm.Handle(1, "OFFHOOK", T0.AddSeconds(5)).Single();
            Assert.Equal(CallerIdEventType.CallStart, start.event_type);
            Assert.True(start.isAnswring);
            // Once the call is answered it is never reported as missed, even 55 seconds after it
            // started.
            Assert.Empty(sm.CheckRingTimeouts(T0.AddSeconds(60)));

            var end = sm.Handle(1, "ONHOOK", T0.AddSeconds(70)).Single();
            // The duration runs from OFFHOOK to ONHOOK, not from CID: 70 − 5 = 65 seconds.
            Assert.Equal((CallerIdEventType.CallEnd, 65, CallLogType.Incoming, 1), (end.event_type, end.duration_seconds, end.log_type, end.line_id));
            // A second ONHOOK with no open call produces no event.
            Assert.Empty(sm.Handle(1, "ONHOOK", T0.AddSeconds(71)));
        }

        [Fact]
        public void A_ring_left_unanswered_becomes_a_missed_call_once()
        {
            var sm = new PosCallerIdStateMachine("021");
            sm.Handle(2, "CID=09351112233", T0);
            sm.Handle(2, "RING", T0);
            // Hanging up while ringing reports nothing at once. The missed call only appears
            // through CheckRingTimeouts.
            Assert.Empty(sm.Handle(2, "ONHOOK", T0.AddSeconds(1)));
            // With the ring at T0, a check 7 seconds later still finds nothing and a check 8
            // seconds later reports the miss. The number is already complete, so it passes through
            // unchanged.
            Assert.Empty(sm.CheckRingTimeouts(T0.AddSeconds(7)));
            var missed = sm.CheckRingTimeouts(T0.AddSeconds(8)).Single();
            Assert.Equal((CallerIdEventType.MissedCall, CallLogType.NotAnswer, "09351112233", 2), (missed.event_type, missed.log_type, missed.phone_number, missed.line_id));
            // After the miss has been reported, later checks do not report it a second time.
            Assert.Empty(sm.CheckRingTimeouts(T0.AddSeconds(20)));

            // The device closing the record first leaves no missed call behind.
            sm.Handle(2, "RING", T0.AddSeconds(30));
            var closed = sm.Handle(2, "CIDEND", T0.AddSeconds(31)).Single();
            Assert.Equal((CallerIdEventType.CidEnd, CallLogType.NotAnswer), (closed.event_type, closed.log_type));
            Assert.Empty(sm.CheckRingTimeouts(T0.AddSeconds(60)));
        }

        [Fact]
        public void Lines_that_come_and_go_are_reported()
        {
            var sm = new PosCallerIdStateMachine("");
            Assert.Equal(new[] { 1, 2 }, sm.HandleSystemMessage(2, T0).Select(e => e.line_id));
            // Repeating the same count yields an empty sequence. Assert.All fails on any element
            // it is given.
            Assert.All(sm.HandleSystemMessage(2, T0), e => Assert.Fail("no change, no event"));
            var gone = sm.HandleSystemMessage(1, T0);
            Assert.Equal((CallerIdEventType.LineDisconnected, 2), (gone.Single().event_type, gone.Single().line_id));
            Assert.Equal(CallerIdEventType.LineConnected, sm.HandleSystemMessage(3, T0).First().event_type);
        }

        [Fact]
        public void Both_devices_from_the_host_reach_the_stream_with_the_recording()
        {
            // A unique temporary folder keeps this run's event files and recordings apart from any
            // other run.
            string dir = Path.Combine(Path.GetTempPath(), "telvizo-cid-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string techno = Path.Combine(dir, "techno"), cidr = Path.Combine(dir, "cidr"), recordings = Path.Combine(dir, "rec");
            // Both event files exist, empty, before the host starts. Events are only appended
            // afterwards.
            File.WriteAllText(techno, "");
            File.WriteAllText(cidr, "");
            int port = Bridge.FreePort();
            // The host gets the two event files through environment variables, the temporary
            // recordings folder, and city code 021 for fixing local numbers.
            using (new StandIn("TelviZoDrivers.exe", $"--port {port} --token T --lang en --log-dir {dir} --city-code 021 --recordings {recordings}",
                "bridge listening", ("TELVIZO_TECHNO_EVENTS", techno), ("TELVIZO_CIDR_EVENTS", cidr)))
            using (var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") })
            {
                http.DefaultRequestHeaders.Add("X-Bridge-Token", "T");
                var stream = new StreamReader(http.GetStreamAsync("callerid/stream").Result);
                Assert.Equal(": connected", stream.ReadLine());
                // Next skips every line up to the next "data: " line and parses the JSON after
                // those 6 characters.
                JObject Next()
                {
                    string line;
                    while (!(line = stream.ReadLine()).StartsWith("data: ")) { }
                    return JObject.Parse(line.Substring(6));
                }

                // These three lines on the first device's file come back as DeviceConnect, then
                // Incoming with 9121234567 fixed to 09121234567, then a ring with count 1.
                File.AppendAllText(techno, "9 1 0 7\n2 1 1 9121234567\n6 1 1 1\n");
                CallerIdEventType Type(JObject e) => (CallerIdEventType)(int)e["event_type"];
                Assert.Equal(CallerIdEventType.DeviceConnect, Type(Next()));
                var incoming = Next();
                Assert.Equal((CallerIdEventType.Incoming, "09121234567"), (Type(incoming), (string)incoming["phone_number"]));
                Assert.Equal(1, (int)Next()["count_ring"]);

                // The second device's file takes "line message" pairs, the same messages Handle
                // takes. The local number 88776655 gains 021.
                File.AppendAllText(cidr, "1 CID=88776655\n1 OFFHOOK\n");
                Assert.Equal("02188776655", (string)Next()["phone_number"]);
                Assert.Equal(CallerIdEventType.CallStart, Type(Next()));
                File.AppendAllText(cidr, "1 ONHOOK\n");
                var end = Next();
                Assert.Equal(CallerIdEventType.CallEnd, Type(end));
                // CallEnd carries the path of a recording placed under the recordings folder.
                string recording = (string)end["recording_file"];
                Assert.StartsWith(recordings, recording);
                Assert.StartsWith("POS_CIDR stand-in recording of line 1", File.ReadAllText(recording));

                var devices = JObject.Parse(http.GetStringAsync("callerid/devices").Result)["devices"];
                // Both device kinds appear in the device list. They are sorted so the comparison
                // does not depend on list order.
                Assert.Equal(new[] { "PosDevice", "TechnoCaller35" }, devices.Select(d => (string)d["type"]).OrderBy(t => t));
                var play = http.PostAsync("callerid/recording/play", new StringContent("{\"lineId\":1}")).Result;
                Assert.True((bool)JObject.Parse(play.Content.ReadAsStringAsync().Result)["ok"]);
                Assert.True((bool)JObject.Parse(http.PostAsync("callerid/recording/play", new StringContent("{\"lineId\":9}")).Result
                    .Content.ReadAsStringAsync().Result)["ok"] == false);
                Assert.Equal(200, (int)http.PostAsync("callerid/recording/stop", new StringContent("")).Result.StatusCode);
            }
        }
    }
}
