/*
 * Exercises the bridge's HTTP routes through the Bridge helper, which each test creates and
 * disposes: health, POS init, transaction, status and cancel against mock drivers, and the caller
 * ID stream and device list. Each call returns a status code with a parsed JSON body, so a test
 * can check the code, the body, or both. A terminal has to go through pos/init before a charge on
 * it can succeed. Until then the transaction route reports notInitialized in its body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TelviZo.Pos;
using TelviZo.Pos.Drivers;
using Xunit;

namespace TelviZo.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Builds a new dictionary and new MockDriver factories on every call, so no driver state
        /// carries over between tests. The keys are the Psp constants, and health reports them
        /// under loadedDrivers.
        /// </summary>
        static Dictionary<string, Func<IPosDriver>> Mocks() => new Dictionary<string, Func<IPosDriver>>
        {
            { Psp.AP, () => new MockDriver(Psp.AP) },
            { Psp.BEH_PARDAKHTE_MELLAT, () => new MockDriver(Psp.BEH_PARDAKHTE_MELLAT) },
            { Psp.IRAN_KISH, () => new MockDriver(Psp.IRAN_KISH) },
        };

        [Fact]
        public void Health_lists_the_loaded_drivers_and_the_token_is_required()
        {
            using (var b = new Bridge(Mocks()))
            {
                var (status, body) = b.Get("health");
                Assert.Equal(200, status);
                Assert.Equal("ok", (string)body["status"]);
                Assert.Contains("AP", body["loadedDrivers"].ToObject<string[]>());

                // Both a missing token and a wrong one give 401, so the check compares the value
                // and does not just look for the header.
                b.Http.DefaultRequestHeaders.Remove("X-Bridge-Token");
                Assert.Equal(401, b.Get("health").Status);
                b.Http.DefaultRequestHeaders.Add("X-Bridge-Token", "wrong");
                Assert.Equal(401, b.Get("health").Status);
            }
        }

        [Fact]
        public void Pos_init_transaction_and_status_through_the_service()
        {
            using (var b = new Bridge(Mocks()))
            {
                // Before init the charge does not fail with an error status. The body carries
                // notInitialized, and status reports online as null rather than false.
                var (_, notYet) = b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 1000 });
                Assert.True((bool)notYet["notInitialized"]);
                Assert.Null((bool?)b.Get("pos/status?psp=AP&terminalId=1").Body["online"]);

                Assert.True((bool)b.Post("pos/init", new { psp = "AP", terminalId = 1, ip = "127.0.0.1", port = 1 }).Body["ok"]);
                var (status, paid) = b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 1000, orderCode = 3 });
                Assert.Equal(200, status);
                Assert.True((bool)paid["success"]);
                // The amount comes back formatted with a thousands separator: 1000 becomes
                // "1,000".
                Assert.Equal("1,000", (string)paid["amount"]);
                // On the same terminal a charge of 1400 comes back unsuccessful, so the mock's
                // answer depends on the amount.
                Assert.False((bool)b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 1400 }).Body["success"]);
                Assert.True((bool)b.Get("pos/status?psp=AP&terminalId=1").Body["online"]);

                // The cancel route exists but answers 501.
                Assert.Equal(501, b.Post("pos/cancel").Status);
            }
        }

        [Fact]
        public void Pos_init_refusals()
        {
            using (var b = new Bridge(Mocks()))
            {
                // Every body here lacks terminalId, and two also lack psp. Each one is refused
                // with 400.
                Assert.Equal(400, b.Post("pos/init", new { terminalId = 1 }).Status);
                Assert.Equal(400, b.Post("pos/transaction", new { amount = 5 }).Status);
                Assert.Equal(400, b.Post("pos/init", new { psp = "BEH_PARDAKHTE_MELLAT", port = 40000 }).Status);
                Assert.Equal(400, b.Post("pos/init", new { psp = "IRAN_KISH", port = 1 }).Status);

                // An unknown PSP is not a 400. It returns 200 with the localized TerminalNotFound
                // text in error, so callers must read the body.
                var (status, unknown) = b.Post("pos/init", new { psp = "NOPE", terminalId = 1 });
                Assert.Equal(200, status);
                Assert.Equal(PosStrings.Get(PosMsg.TerminalNotFound, "en"), (string)unknown["error"]);

                // With ip "fail" the mock's init fails. The route then reports ok false together
                // with the NotInitialized text.
                var (_, failed) = b.Post("pos/init", new { psp = "AP", terminalId = 2, ip = "fail" });
                Assert.False((bool)failed["ok"]);
                Assert.Equal(PosStrings.Get(PosMsg.NotInitialized, "en"), (string)failed["error"]);
            }
        }

        [Fact]
        public void A_repeated_receipt_for_another_request_is_refused_but_a_retry_is_not()
        {
            using (var b = new Bridge(Mocks()))
            {
                b.Post("pos/init", new { psp = "AP", terminalId = 1, ip = "127.0.0.1" });
                Assert.True((bool)b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 1000, orderCode = 9 }).Body["success"]);
                // Same order code, same amount: a retry of a lost reply, still paid.
                Assert.True((bool)b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 1000, orderCode = 9 }).Body["success"]);
                // The mock hands back the same STAN/RRN for another amount: screened as stale.
                var (_, stale) = b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 2000, orderCode = 9 });
                Assert.False((bool)stale["success"]);
                Assert.Equal(PosStrings.Get(PosMsg.StaleDeviceResult, "en"), (string)stale["message"]);
                // The refused result also drops trackingId, so the earlier payment's reference is
                // not reported again for the new amount.
                Assert.Null((string)stale["trackingId"]);
            }
        }

        [Fact]
        public void A_charge_past_the_deadline_comes_back_cancelled()
        {
            // This mock is built with 5000 while the bridge allows 1 second. The bridge gives up
            // and returns a failed charge carrying the CancelRequest text.
            var slow = new Dictionary<string, Func<IPosDriver>> { { Psp.AP, () => new MockDriver(Psp.AP, 5000) } };
            using (var b = new Bridge(slow, timeoutSeconds: 1))
            {
                b.Post("pos/init", new { psp = "AP", terminalId = 1, ip = "127.0.0.1" });
                var (_, late) = b.Post("pos/transaction", new { psp = "AP", terminalId = 1, amount = 1000 });
                Assert.False((bool)late["success"]);
                Assert.Equal(PosStrings.Get(PosMsg.CancelRequest, "en"), (string)late["message"]);
            }
        }

        [Fact]
        public async Task Test_ring_arrives_on_the_stream_and_in_the_device_list()
        {
            using (var b = new Bridge())
            {
                // ResponseHeadersRead lets GetAsync return once the headers arrive. Without it the
                // call would try to buffer an event stream that never ends.
                var resp = await b.Http.GetAsync("callerid/stream", HttpCompletionOption.ResponseHeadersRead);
                Assert.Equal("text/event-stream", resp.Content.Headers.ContentType.MediaType);
                var reader = new StreamReader(await resp.Content.ReadAsStreamAsync());
                // The stream opens with the comment line ": connected" and a blank line, which the
                // next read skips.
                Assert.Equal(": connected", await reader.ReadLineAsync());
                await reader.ReadLineAsync();

                // A test ring is published as an "event:" line followed by one "data:" line whose
                // JSON uses snake_case field names.
                Assert.True((bool)b.Post("callerid/test-ring", new { deviceId = 2, lineId = 3 }).Body["ok"]);
                Assert.Equal("event: CallerIdReceived", await reader.ReadLineAsync());
                var data = JObject.Parse((await reader.ReadLineAsync()).Substring("data: ".Length));
                Assert.Equal(2, (int)data["device_id"]);
                Assert.Equal(3, (int)data["line_id"]);

                // The ring also registers the device in callerid/devices, with the rung line
                // listed and the device marked connected.
                var device = (JObject)b.Get("callerid/devices").Body["devices"][0];
                Assert.Equal(2, (int)device["deviceId"]);
                Assert.Equal(new[] { 3 }, device["lines"].ToObject<int[]>());
                Assert.True((bool)device["connected"]);
                Assert.Equal("TechnoCaller", (string)device["type"]);
                // Disposing the response inside the using closes the stream connection before the
                // bridge is disposed.
                resp.Dispose();
            }
        }
    }
}
