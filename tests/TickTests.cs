/*
 * Runs Service1's timer handler against a database script and a card API script that each test
 * starts, then checks the log text and the JSON lines the API script writes to the outbox. The
 * constructor starts both scripts on port 0 and reads each chosen port from their first output
 * line. It then writes card_config.xml with the connection string, API URL and token, and Dispose
 * kills both processes and deletes the work folder. Queue inserts rows, Tick runs the handler and
 * returns the added log text, and Outbox parses what was posted. Each test changes the config, the
 * rows or the table to reach one branch of the handler.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace actionableService.Tests
{
    /// <summary>
    /// Each test starts the stand-ins from stubs/ on free loopback ports, with a new SQLite file
    /// and outbox, and points card_config.xml beside the assembly at them.
    /// </summary>
    public class TickTests : IDisposable
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, database
        /// file and outbox.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly Process database, api;
        readonly string connectionString, outbox;
        readonly int apiPort;

        public TickTests()
        {
            Directory.CreateDirectory(work);
            outbox = Path.Combine(work, "outbox.jsonl");
            database = Start("tds_server.py", Path.Combine(work, "queue.db"), out int databasePort);
            // The script is given the token it accepts and the outbox path.
            api = Start("card_api.py", "token " + outbox, out apiPort);
            // SqlClient takes the port after a comma in the Server value.
            connectionString = "Server=127.0.0.1," + databasePort + ";User ID=sa;Password=stub;Encrypt=false";
            Configure("token");
        }

        public void Dispose()
        {
            database.Kill();
            api.Kill();
            Directory.Delete(work, true);
        }

        static Process Start(string script, string args, out int port)
        {
            // The script path climbs four folders from the output folder to stubs/. The argument 0
            // lets the OS pick a free port.
            var process = Process.Start(new ProcessStartInfo("python3", Path.Combine(Dir, "..", "..", "..", "..", "stubs", script) + " 0 " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadLine blocks until the script prints its port. If the script exits first, the
            // line is null and int.Parse throws.
            port = int.Parse(process.StandardOutput.ReadLine());
            return process;
        }

        /// <summary>
        /// The file sits beside the assembly and is shared by all tests. The database argument
        /// replaces the default connection string.
        /// </summary>
        void Configure(string token, string database = null)
        {
            File.WriteAllText(Path.Combine(Dir, "card_config.xml"), "<config><connectionstring>" + (database ?? connectionString) +
                "</connectionstring><internalUrl>http://127.0.0.1:" + apiPort + "</internalUrl><accessToken>" + token + "</accessToken></config>");
        }

        void Queue(string requestId, string status, string additionalDetails = null)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand("INSERT INTO adaptive_card_queue VALUES (@p0, @p1, @p2, @p3, @p4)", connection))
            {
                object[] values = { requestId, requestId + "@example.org", "Approve " + requestId, (object)additionalDetails ?? DBNull.Value, status };
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        string Tick(Service1 service = null)
        {
            // Both handler arguments are passed as null.
            return ServiceTests.Logged(() => ServiceTests.Call(service ?? new Service1(), "OnElapsedTime", null, null));
        }

        JObject[] Outbox()
        {
            // Each line is one posted card. A missing file means nothing was posted.
            return File.Exists(outbox) ? File.ReadAllLines(outbox).Select(JObject.Parse).ToArray() : new JObject[0];
        }

        [Fact]
        public void PendingRowsArePostedInRowOrder()
        {
            Queue("r1", "F");
            Queue("r2", "S", "{\"step\":2}");
            Queue("r3", "F", "{\"approver\":\"lee\"}");

            string log = Tick();

            // Only the two "F" rows are expected to be sent, and the "S" row r2 is skipped.
            Assert.Contains("Mail Count 2", log);
            Assert.Equal(2, Regex.Matches(log, "Api Response ==> .*\"r[13]\"").Count);
            JObject[] cards = Outbox();
            Assert.Equal(new[] { "r1", "r3" }, cards.Select(card => (string)card["guid"]));
            Assert.Equal("r1@example.org", (string)cards[0]["mailId"]);
            Assert.Equal("Approve r1", (string)cards[0]["mailSubject"]);
            // The indexer returns null only for a missing key, since an explicit JSON null would
            // be a JValue. So the field must be left out.
            Assert.Null(cards[0]["additionalInfo"]);
            // The details string is expected to arrive as a nested object, not as text.
            Assert.Equal("lee", (string)cards[1]["additionalInfo"]["approver"]);
        }

        [Fact]
        public void EmptyQueueSendsNothing()
        {
            Assert.Contains("No Mails in the queue to be sent!.", Tick());
            Assert.Empty(Outbox());
        }

        [Fact]
        public void RefusedTokenIsLoggedForEachRow()
        {
            // The API script refuses any token other than the one it was started with.
            Configure("wrong");
            Queue("r1", "F");
            Queue("r2", "F");

            string log = Tick();

            Assert.Equal(2, Regex.Matches(log, "Error in Api consumption ==>").Count);
            Assert.Empty(Outbox());
        }

        [Fact]
        public void RowWithBadDetailsIsLoggedAndTheNextIsSent()
        {
            // The unparseable details should fail only this row, and the loop should go on to r2.
            Queue("r1", "F", "not json");
            Queue("r2", "F");

            string log = Tick();

            Assert.Single(Regex.Matches(log, "Error in Api consumption ==>"));
            Assert.Equal(new[] { "r2" }, Outbox().Select(card => (string)card["guid"]));
        }

        [Fact]
        public void FailureBeforeSendingIsLogged()
        {
            // The missing config and, below, the dropped table both fail before any row is read.
            File.Delete(Path.Combine(Dir, "card_config.xml"));
            Assert.Contains("Error in sending the queued mails ==>", Tick());

            Configure("token");
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand("DROP TABLE adaptive_card_queue", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            string log = Tick();
            Assert.Contains("Error in sending the queued mails ==>", log);
            // A failed query must not be reported as an empty queue.
            Assert.DoesNotContain("No Mails", log);
        }

        [Fact]
        public void TickWhileABatchRunsIsSkipped()
        {
            // The listener never answers, so the first tick waits up to the 3-second Connect
            // Timeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Configure("token", "Server=127.0.0.1," + ((IPEndPoint)silent.LocalEndpoint).Port + ";Encrypt=false;Connect Timeout=3");
            var service = new Service1();
            Task running = Task.Run(() => Tick(service));
            // The pause lets the first tick get inside its batch before the second one starts.
            System.Threading.Thread.Sleep(500);

            Assert.DoesNotContain("Service is recalled", Tick(service));
            // Waiting for the first tick lets it finish before Dispose deletes the work folder.
            running.Wait();
            silent.Stop();
        }
    }
}
