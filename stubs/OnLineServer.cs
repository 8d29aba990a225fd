// Stand-in for the on-line service (settings section UP_OnLine), which can't be had here.
// GET api/Companies answers the companies of a JSON file, their connection encrypted with the
// token server's token; POST api/Tasks/post decrypts the task it gets and answers true only for
// one of those companies and a task that is not blank. Accepted tasks are printed and kept.
using K2Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using UPData;

namespace Stubs
{
    #region OnLineServer
    public class OnLineServer : HttpStandIn
    {
        #region Variables
        private readonly TokenServer m_TokenServer;
        private readonly string m_CompaniesFile;

        /// <summary>
        /// The tasks accepted, decrypted, in the order they came.
        /// </summary>
        public ConcurrentQueue<UPRunTask> Tasks { get; } = new ConcurrentQueue<UPRunTask>();
        #endregion Variables

        #region Constructor
        /// <summary>
        /// CompaniesFile is read on every call, so a change to it is seen at once.
        /// </summary>
        public OnLineServer(string Url, TokenServer TokenServer, string CompaniesFile) : base(Url)
        {
            m_TokenServer = TokenServer;
            m_CompaniesFile = CompaniesFile;
        }
        #endregion Constructor

        #region Functions
        protected override string Answer(string Method, string Path, string Body)
        {
            JArray Companies = JArray.Parse(File.ReadAllText(m_CompaniesFile));

            if ((Method == "GET") && (Path == "/api/Companies"))
            {
                foreach (JObject Company in Companies)
                {
                    Company["connection"] = K2Token.Encrypt((string)Company["connection"], m_TokenServer.Token);
                }

                return Companies.ToString();
            }

            if ((Method == "POST") && (Path == "/api/Tasks/post"))
            {
                UPRunTask Task = JsonConvert.DeserializeObject<UPRunTask>(Body);
                UPRunTask.Decrypt(Task, m_TokenServer.Token, null, null);

                bool Accepted = !string.IsNullOrWhiteSpace(Task.task) && Companies.Any(c => (string)c["company"] == Task.company);
                if (Accepted)
                {
                    this.Tasks.Enqueue(Task);
                    Console.WriteLine("Task accepted: " + JsonConvert.SerializeObject(Task));
                }

                return Accepted ? "true" : "false";
            }

            return null;
        }
        #endregion Functions
    }
    #endregion OnLineServer
}
