// Stand-in for the token server (settings section K2_Server), a sign-in service that can't be had
// here: GET api/Token answers one random token made at start.
using Newtonsoft.Json;
using System;

namespace Stubs
{
    #region TokenServer
    public class TokenServer : HttpStandIn
    {
        #region Variables
        public string Token { get; set; } = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        #endregion Variables

        #region Constructor
        public TokenServer(string Url) : base(Url)
        {
        }
        #endregion Constructor

        #region Functions
        protected override string Answer(string Method, string Path, string Body)
        {
            return ((Method == "GET") && (Path == "/api/Token")) ? JsonConvert.SerializeObject(this.Token) : null;
        }
        #endregion Functions
    }
    #endregion TokenServer
}
