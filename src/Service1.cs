/*
 * Runs as a Windows service that, every two minutes, reads a connection string, base URL and token
 * from card_config.xml beside the executable, selects rows with status 'F' from
 * adaptive_card_queue, and posts each row as JSON to an HTTP endpoint. OnStart arms a timer whose
 * ticks go through OnElapsedTime, which lets one batch run at a time and blocks on
 * SendMessageAsync. SendMessageAsync gets the rows from GetEmailItDetails as a JSON string and
 * hands them to SendMailAsync one by one. Each step logs through WriteToFile to a daily text file
 * under Logs, and failures in reading config, querying or posting are logged rather than rethrown.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using System.Net;
using Newtonsoft.Json.Linq;

namespace actionableService
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Created with the instance but armed only in OnStart; its Elapsed events run on
        /// thread-pool threads, not on the service's main thread.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Guards OnElapsedTime so that at most one batch runs at a time when timer ticks overlap.
        /// </summary>
        private readonly object tickLock = new object();
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            WriteToFile("Service is started at " + DateTime.Now);
            // Handler is attached on every start and never detached in OnStop; the timer keeps
            // its default AutoReset, so it fires repeatedly.
            timer.Elapsed += new ElapsedEventHandler(OnElapsedTime);
            timer.Interval = 120000; //Service will run after every 2 mins - 120000
            timer.Enabled = true;
        }

        private async Task SendMessageAsync()
        {
            try
            {
                WriteToFile("SendMessageAsync method initiated");
                // The path is built from the executable's folder rather than the current
                // directory, which for a Windows service is usually the system folder.
                string configfilefullpath = AppDomain.CurrentDomain.BaseDirectory + @"\card_config.xml";
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.Load(configfilefullpath);
                XmlNodeList connodeList = xmldoc.GetElementsByTagName("connectionstring");
                String connectionString = string.Empty;
                // If the tag appears more than once, the last element's text wins; if it is
                // absent, the value stays empty. The next two loops follow the same rule.
                foreach (XmlNode node in connodeList)
                {
                    connectionString = node.InnerText;
                }
                XmlNodeList InternalUrlList = xmldoc.GetElementsByTagName("internalUrl");
                String InternalUrl = string.Empty;
                foreach (XmlNode node in InternalUrlList)
                {
                    InternalUrl = node.InnerText;
                }
                XmlNodeList accessTokenList = xmldoc.GetElementsByTagName("accessToken");
                String accessToken = string.Empty;
                foreach (XmlNode node in accessTokenList)
                {
                    accessToken = node.InnerText;
                }
                WriteToFile("Config File readed without any Erros!.");
                String MailItDetails = GetEmailItDetails(connectionString);
                // An empty string means no rows; a query failure is thrown to the catch below.
                if (MailItDetails != "")
                {
                    int i = 0;
                    // Newtonsoft serializes a DataTable as an array of objects keyed by column
                    // name, so each element carries request_id, from_address, subject and
                    // additionalDetails.
                    JArray MailItAray = JArray.Parse(MailItDetails);
                    int MailIt_count = MailItAray.Count;
                    WriteToFile("Mail Count " + MailIt_count);
                    while (MailIt_count > i)
                    {
                        String SingleMailData = MailItAray[i].ToString();
                        // SelectToken returns null for a missing key, and a database NULL
                        // serializes as JSON null; both end up as a null string in the fields
                        // below.
                        JObject MailItjObject = JObject.Parse(SingleMailData);

                        String RequestId = (string)MailItjObject.SelectToken("request_id");
                        string from_address = (string)MailItjObject.SelectToken("from_address");
                        // The subject column is passed as the MailBody argument, which
                        // SendMailAsync sends as mailSubject.
                        string MailBody = (string)MailItjObject.SelectToken("subject");
                        string additionalDetails = (string)MailItjObject.SelectToken("additionalDetails");
                        WriteToFile("Api Consumption initiated");
                        // Requests are sent one at a time in row order; a failure in one is logged
                        // inside SendMailAsync and the loop continues.
                        await SendMailAsync(RequestId, from_address, MailBody, InternalUrl, additionalDetails, accessToken);
                        i = i + 1;
                    }
                }
                else
                {
                    WriteToFile("No Mails in the queue to be sent!.");
                    WriteToFile("---------------------------------------------------------------------");
                }
            }
            catch (Exception e)
            {
                WriteToFile("Error in sending the queued mails ==> " + e.Message);
            }
        }

        /// <summary>
        /// Returns pending rows (status 'F') as a JSON array, or "" when there are none; errors are
        /// thrown to the caller.
        /// </summary>
        private static string GetEmailItDetails(string connectionString)
        {
            String response = "";
            // This class never updates status, so the same rows are selected on every tick for as
            // long as they stay 'F'.
            string selectsql = "SELECT request_id,from_address,subject,additionalDetails FROM adaptive_card_queue WHERE status = 'F'";
            using (SqlConnection myConnection = new SqlConnection(connectionString))
            {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand(selectsql, myConnection);
                SqlDataReader rdr = myCommand.ExecuteReader();
                // With no rows the response stays empty, which the caller treats as its signal
                // that there is no work.
                if (rdr.HasRows)
                {
                    DataTable dt = new DataTable();
                    dt.Load(rdr);
                    response = Newtonsoft.Json.JsonConvert.SerializeObject(dt);
                }
                return response;
            }
        }

        private async Task SendMailAsync(String RequestId, String from_address, String MailBody, String InternalUrl, String additionalDetails, String accessToken)
        {
            string content = string.Empty;
            // WebRequest.Create runs before the try block, so a malformed URL throws to
            // SendMessageAsync's catch, which ends the remaining rows of the batch.
            WebRequest request = WebRequest.Create(InternalUrl + "/oam/api/sendActionablemessages");
            request.Method = "POST";
            request.Headers.Add("Authorization1", "Basic " + accessToken);
            request.ContentType = "application/json";

            try
            {
                JObject body = new JObject();
                // Null fields become empty strings, so the body always has these three keys.
                body["mailId"] = from_address ?? string.Empty;
                body["mailSubject"] = MailBody ?? string.Empty;
                body["guid"] = RequestId ?? string.Empty;
                // A whitespace-only value exactly matching this literal, or null, omits
                // additionalInfo; any other text must be valid JSON, else the catch below logs the
                // row's error.
                if (!(additionalDetails == "\r\n       \r\n    " || additionalDetails == null))
                {
                    body["additionalInfo"] = JToken.Parse(additionalDetails);
                }
                content = body.ToString(Newtonsoft.Json.Formatting.None);
                Byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(content);
                // ContentLength must be the UTF-8 byte count, not the character count: a body
                // containing 'é' has one more byte than characters.
                request.ContentLength = byteArray.Length;
                // Headers and ContentLength must be set before this call, because they can no
                // longer change once the request stream is open.
                Stream dataStream = request.GetRequestStream();
                using (dataStream)
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }

                // For HTTP, a non-success status makes GetResponse throw a WebException, so only
                // successful responses reach the logging here.
                using (WebResponse Apiresponse = request.GetResponse())
                {
                    dataStream = Apiresponse.GetResponseStream();
                    StreamReader reader = new StreamReader(dataStream);
                    string apiResponse = reader.ReadToEnd();
                    WriteToFile("Api Consumption Completed without any Errors\t");
                    WriteToFile("Api Response ==> " + apiResponse);
                    WriteToFile("-------------------------------------------------------");
                }
            }
            catch (Exception e)
            {
                // The whole exception object, including its type, message and stack trace, is
                // serialized into the log.
                WriteToFile("Error in Api consumption ==> " + Newtonsoft.Json.JsonConvert.SerializeObject(e));
                WriteToFile("-------------------------------------------------------");
            }

        }

        /// <summary>
        /// Timer callbacks run on pool threads; Wait blocks that thread until the whole batch is
        /// sent, and a tick that comes while a batch is still running is skipped.
        /// </summary>
        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            // TryEnter without a timeout returns false at once if another tick holds the lock, so
            // this tick does nothing.
            if (!System.Threading.Monitor.TryEnter(tickLock))
            {
                return;
            }
            try
            {
                WriteToFile("Service is recalled at " + DateTime.Now);
                SendMessageAsync().Wait();
            }
            finally
            {
                // Released in finally so that an exception from logging or from Wait cannot leave
                // the lock held and block every later batch.
                System.Threading.Monitor.Exit(tickLock);
            }
        }

        protected override void OnStop()
        {
            WriteToFile("Service is Completed at " + DateTime.Now);
        }

        public void WriteToFile(string Message)
        {
            string mess = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " ==> ";
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Each day gets its own file: slashes in the culture's short date become underscores
            // so the date can be used in a file name, so a short date in the form M/d/yyyy gives
            // ServiceLog_M_d_yyyy.txt.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            // The day's first message creates the file, and later messages append to it.
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(mess + Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(mess + Message);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This name matches the one given to the service installer in ProjectInstaller, so the
        /// installed service runs this class.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
