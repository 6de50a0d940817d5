using EmailLayer;
using Printer;
using Printer.Simulators;
using RNG.Common.Interfaces;
using RNG.Consumer.Factory;
using RNGClient_Lib.RNGClient_TCP;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TcpHosts;
using TCPIP.Comms.Consumer;
using TCPIP.Comms.License;
using Xunit;

namespace Backend.Tests
{
    public class StandInJobTests
    {
        /// <summary>
        /// Returns the started host itself so a caller can put it straight in a using block, and
        /// gives the port as a string because the clients take ports as strings.
        /// </summary>
        private static T Up<T>(T host, out string port) where T : TcpHost
        {
            int p = CommsTests.FreePort();
            host.Start(p);
            port = p.ToString();
            return host;
        }

        private static void AssertDraws(IRNG rng)
        {
            Assert.InRange(rng.Random(1, 6), 1, 6);
            List<int> three = rng.RandomFrequency(3, 1, 10);
            Assert.Equal(3, three.Count);
            Assert.All(three, n => Assert.InRange(n, 1, 10));
            // Sorting the result and comparing it to the input checks that the shuffle is a
            // permutation without depending on the random order.
            List<int> order = rng.RandomizeList(new RandomizeListRequest { RandomizeList = new List<int> { 10, 20, 30 } });
            Assert.Equal(new[] { 10, 20, 30 }, order.OrderBy(n => n));
            // With the range 5 to 6 and 5 excluded, 6 is the only possible result, so the
            // exclusion draw can be asserted exactly.
            Assert.Equal(6, rng.GetRandomWithExclusion(new RandomizeWithExclusionRequest { Start = 5, End = 6, ExclusionList = new List<int> { 5 } }));
        }

        [Fact]
        public void DiRng_RejectsBadPortAndDownServer_ThenDrawsAndReportsRefusedRequests()
        {
            IRNG rng = new RngFactory().GetRNG("DI_RNG");
            // A non-numeric port is expected to be refused with a message naming the port, before
            // any connection is tried.
            Assert.Contains("port", Assert.Throws<Exception>(() => rng.Connect(false, "K1", "127.0.0.1", "80a")).Message);
            // Nothing listens on a fresh free port, so the connect attempt is expected to surface
            // the socket error.
            Assert.Throws<SocketException>(() => rng.Connect(false, "K1", "127.0.0.1", CommsTests.FreePort().ToString()));
            using (Up(new DirngHost(), out string port))
            {
                Assert.True(rng.Connect(false, "K1", "127.0.0.1", port));
                AssertDraws(rng);
                // Reversed bounds (low 6, high 1) are expected to be refused by this client with a
                // message containing "register".
                Assert.Contains("register", Assert.Throws<Exception>(() => rng.Random(6, 1)).Message);
                // Asking for four numbers from the three in 1 to 3 is expected to be refused with
                // a message about the range of numbers.
                Assert.Contains("range of numbers", Assert.Throws<Exception>(() => rng.RandomFrequency(4, 1, 3)).Message);
                Assert.True(rng.Disconnect());
            }
            // This host is kept out of a using block so it can be disposed while the client is
            // still connected.
            DirngHost first = Up(new DirngHost(), out string firstPort);
            Assert.True(rng.Connect(false, "K1", "127.0.0.1", firstPort));
            Assert.InRange(rng.RandomFrequency(1, 1, 10).Single(), 1, 10);
            first.Dispose();
            // The client notices the dropped server only after some time, so the test polls until
            // a draw fails with "Not connected".
            CommsTests.WaitFor(() => Assert.ThrowsAny<Exception>(() => rng.Random(1, 6)).Message.Contains("Not connected"));
            ((IDisposable)rng).Dispose();
            using (Up(new DirngHost(), out string port))
            {
                Assert.True(rng.Connect(false, "K1", "127.0.0.1", port));
                Assert.InRange(rng.Random(1, 6), 1, 6);
                Assert.True(rng.Disconnect());
            }
        }

        [Fact]
        public void JalleMexRng_ConnectsAndDraws()
        {
            using (Up(new RngHost(), out string port))
            {
                IRNG rng = new RngFactory().GetRNG("JalleMex");
                Assert.True(rng.Connect(false, "K1", "127.0.0.1", port));
                AssertDraws(rng);
                Assert.True(rng.Disconnect());
            }
        }

        [Fact]
        public void RngRandom_DrawsVideoTicketAndDeck()
        {
            using (Up(new RngHost(), out string port))
            using (RNG_Random rng = new RNG_Random("127.0.0.1", port))
            {
                Assert.InRange(rng.RNG_Next(1, 6), 1, 6);
                Assert.InRange(rng.RNG_TicketDraw(100, 200), 100, 200);
                // The deck comes back as comma-separated numbers; five distinct values in 1 to 52
                // mean five different cards were dealt.
                int[] deck = rng.RNG_GetDeck(1, 52, 5, false).Split(',').Select(int.Parse).ToArray();
                Assert.Equal(5, deck.Distinct().Count());
                Assert.All(deck, card => Assert.InRange(card, 1, 52));
            }
        }

        [Fact]
        public void RngRandom_ConnectsAgainAfterTheServerClosedTheConnection()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // below.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task serve = Task.Run(() =>
            {
                // The server answers two connections, one request each, and closes each connection
                // after replying, so the second draw only succeeds if the client opens a new
                // connection.
                foreach (string reply in new[] { "4|Ed", "5|Ed" })
                    using (TcpClient c = server.AcceptTcpClient())
                    {
                        c.GetStream().Read(new byte[256], 0, 256);
                        // ASCII gives one byte per character, so reply.Length is also the byte
                        // count.
                        c.GetStream().Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                    }
            });
            using (RNG_Random rng = new RNG_Random("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port.ToString()))
            {
                // The draw is expected to return the number before the bar in the server's reply,
                // here 4.
                Assert.Equal(4, rng.RNG_Next(1, 6));
                // Waits until the client has seen that the server closed the first connection.
                CommsTests.WaitFor(() => !rng.IsOK());
                Assert.Equal(5, rng.RNG_Next(1, 6));
            }
            server.Stop();
        }

        [Fact]
        public void RngServer_DownOrAnsweringMinusOne_GivesFailures()
        {
            using (RNG_Random down = new RNG_Random("127.0.0.1", CommsTests.FreePort().ToString()))
            {
                // With no server listening, RNG_Next is expected to return -1 and RNG_GetDeck a
                // string starting with "-1|" instead of throwing.
                Assert.Equal(-1, down.RNG_Next(1, 6));
                Assert.StartsWith("-1|", down.RNG_GetDeck(1, 52, 5, false));
            }
            using (Up(new RngHost(), out string port))
            {
                IRNG rng = new RngFactory().GetRNG("JalleMex");
                Assert.True(rng.Connect(false, "K1", "127.0.0.1", port));
                // Reversed bounds (low 6, high 1) are expected to make this client throw a
                // TimeoutException.
                Assert.Throws<TimeoutException>(() => rng.Random(6, 1));
                Assert.True(rng.Disconnect());
            }
        }

        [Fact]
        public void LicenseClient_ReportsTheLicenceRefused()
        {
            // Nullable, so the wait can tell "no answer yet" apart from an answer of false.
            bool? valid = null;
            // The event is static; the handler is kept in a variable so the finally block can
            // remove it and it cannot fire into later tests.
            LicenseClient.LicenseProcessed handler = v => valid = v;
            LicenseClient.OnLicenseProcessed += handler;
            using (Up(new LicenceHost(), out string port))
                try
                {
                    // Constructing the client starts the licence exchange; the object itself is
                    // not needed afterwards.
                    new LicenseClient("1", "licence", "127.0.0.1", port);
                    CommsTests.WaitFor(() => valid.HasValue);
                    Assert.False(valid.Value);
                }
                finally { LicenseClient.OnLicenseProcessed -= handler; }
        }

        [Fact]
        public void EdrawClient_SendsFramedCommandsToTheDisplay()
        {
            using (EdrawHost display = Up(new EdrawHost(), out string port))
            {
                new EdrawClient("1", "edraw", "127.0.0.1", port);
                // EdrawClient is used through static members, so the test waits on its shared
                // Connected flag before sending.
                CommsTests.WaitFor(() => EdrawClient.Connected);
                EdrawClient.SendInit("http://127.0.0.1/draw");
                EdrawClient.SendShow();
                EdrawClient.SendHide();
                EdrawClient.SendReset();
                EdrawClient.SendPause();
                EdrawClient.SendContinue();
                EdrawClient.SendAddTime(30);
                EdrawClient.SendWinner("12", "1001", "A B", "Car");
                EdrawClient.SendWon();
                EdrawClient.SendClose();
                // One frame is expected per send, in order: SendWinner's frame must hold the name,
                // SendWon maps to STOP and SendClose to STOPCHROME.
                string[] expected = { "URL=\"http://127.0.0.1/draw\"", "SHOW", "HIDE", "RESET", "PAUSE", "CONTINUE", "TIME=\"30\"", "NAME=\"A B\"", "STOP", "STOPCHROME" };
                CommsTests.WaitFor(() => display.Frames.Count == expected.Length);
                string[] frames = display.Frames.ToArray();
                for (int i = 0; i < expected.Length; i++)
                {
                    // Each frame must be wrapped in one STX (0x02) and one ETX (0x03) with neither
                    // control character inside it.
                    Assert.Matches("^\u0002[^\u0002\u0003]+\u0003$", frames[i]);
                    Assert.Contains(expected[i], frames[i]);
                }
            }
        }

        [Fact]
        public async Task TokenEmail_DeliversTheConfirmationMail()
        {
            // A new GUID per run keeps the mail folder separate from other runs.
            string dir = Path.Combine(Path.GetTempPath(), "mail-" + Guid.NewGuid());
            using (MailHost mail = new MailHost())
            {
                // The port is taken from the configured mail host URI, so the mail client sends to
                // this local host, which stores each message in dir.
                mail.Start(new Uri(ConfigurationManager.AppSettings["SendGridHost"]).Port, dir);
                await new SendGridEmail().TokenEmail(new RegistrationConfirmation { EmailAddress = "guest@mail.example", UserFullName = "A B", ConfirmationLink = "http://127.0.0.1/confirm" });
            }
            // Single asserts that exactly one message was stored; the file is read after the host
            // is disposed.
            string sent = File.ReadAllText(Directory.GetFiles(dir).Single());
            // The folder is removed before the asserts, so a failing assert leaves no folder
            // behind.
            Directory.Delete(dir, true);
            Assert.Contains("guest@mail.example", sent);
            Assert.Contains("http://127.0.0.1/confirm", sent);
        }

        /// Each job's PDF holds the text of every text item (pdftotext reads it back).
        [Fact]
        public void ReceiptAndSimulatedReceipt_EachBecomeAPdfWithAllTheirText()
        {
            // cups-pdf writes each job's PDF to a folder named after the user.
            string dir = "/var/spool/cups-pdf/" + Environment.UserName;
            // Returns an empty array while the folder does not exist yet, so the count before the
            // first job is zero.
            Func<string[]> pdfs = () => Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf") : new string[0];
            Func<string[], string, string> text = (before, args) =>
            {
                // Waits until exactly one PDF has appeared since the before snapshot, so each call
                // captures one job.
                CommsTests.WaitFor(() => pdfs().Length == before.Length + 1, 30000);
                string pdf = pdfs().Except(before).Single(), read = "";
                // The trailing "-" makes pdftotext write to standard output, which is redirected
                // and read below.
                var pdftotext = new System.Diagnostics.ProcessStartInfo("pdftotext", args + " \"" + pdf + "\" -") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                // The file is there before cups-pdf has finished writing it: read until it has text.
                CommsTests.WaitFor(() =>
                {
                    using (var run = System.Diagnostics.Process.Start(pdftotext)) read = run.StandardOutput.ReadToEnd();
                    // With "-bbox" the output is complete once it contains a closing word tag; in
                    // plain mode (empty args) any non-blank text counts.
                    return read.Contains("</word>") || args == "" && read.Trim() != "";
                }, 30000);
                return read;
            };
            // The snapshot is taken before printing, so the new file can be told apart from
            // earlier PDFs.
            string[] start = pdfs();
            new Receipt().PrintGenericReceipt(@"[{""text"":""RECEIPT"",""fontSize"":10,""fontFamily"":""DejaVu Sans"",""horizontalAlignment"":""center""},
                {""text"":""Guest: Ann Lee"",""fontSize"":9,""fontFamily"":""DejaVu Sans"",""horizontalAlignment"":""left"",""margin"":{""top"":3,""bottom"":3}},
                {""text"":""Logo"",""image"":true},
                {""text"":""Prize: Dinner for two"",""fontSize"":9,""fontFamily"":""DejaVu Sans"",""fontStyle"":""bold""},
                {""text"":""Ticket 1024"",""fontSize"":9,""fontFamily"":""DejaVu Sans"",""horizontalAlignment"":""right"",""borderBox"":true},
                {""text"":""Good luck"",""fontSize"":9,""fontFamily"":""DejaVu Sans"",""fontStyle"":""italic""}]", 72);
            // Each word with its box in the page's units: one item's words share a line, and each item starts below the last.
            var words = System.Text.RegularExpressions.Regex.Matches(text(start, "-bbox"), "xMin=\"([\\d.]+)\" yMin=\"([\\d.]+)\" xMax=\"([\\d.]+)\" yMax=\"([\\d.]+)\">([^<]*)<")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => new { Text = m.Groups[5].Value, Box = Enumerable.Range(1, 4).Select(g => double.Parse(m.Groups[g].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray() }).ToList();
            // Words are grouped into lines by exact yMin, which relies on every word of one item
            // getting the same top edge.
            var lines = words.GroupBy(w => w.Box[1]).ToList();
            // The image item "Logo" is expected to produce no text, so only five lines are listed.
            Assert.Equal(new[] { "RECEIPT", "Guest: Ann Lee", "Prize: Dinner for two", "Ticket 1024", "Good luck" }, lines.Select(l => string.Join(" ", l.Select(w => w.Text))));
            // Pairs each line with the one above it and takes the line's top minus the bottom of
            // the first word above; a negative gap means the lines overlap.
            Assert.All(lines.Skip(1).Zip(lines, (line, above) => line.Key - above.First().Box[3]), gap => Assert.True(gap >= 0, "lines overlap by " + -gap));
            // The right-aligned item ends at the paper's width: 72 mm is 283 hundredths of an inch.
            Assert.InRange(words.Single(w => w.Text == "1024").Box[2] - words.Single(w => w.Text == "Guest:").Box[0], 280, 286);
            // A fresh snapshot, so the wait in text looks only for the simulator's PDF.
            start = pdfs();
            new PrinterSimulator(80).SimulateReceipts(1);
            // Empty args give plain text, which is enough because only the simulated receipt's
            // phrases are checked.
            string simulated = text(start, "");
            Assert.All(new[] { "SIMULATED RECEIPT", "Promotion: Test Draw", "Entries: 3", "Thank you" }, t => Assert.Contains(t, simulated));
        }
    }
}
