// Part of the stand-ins for the outside servers: the HTTP loop that the token server and the
// on-line service stand-ins share.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    #region HttpStandIn
    public abstract class HttpStandIn : IDisposable
    {
        #region Variables
        private readonly HttpListener m_Listener = new HttpListener();
        #endregion Variables

        #region Constructor
        /// <summary>
        /// Listens on url, such as http://127.0.0.1:5101/, and answers each request on a thread
        /// of its own.
        /// </summary>
        protected HttpStandIn(string Url)
        {
            m_Listener.Prefixes.Add(Url.EndsWith("/") ? Url : Url + "/");
            m_Listener.Start();
            new Thread(this.Listen) { IsBackground = true }.Start();
        }
        #endregion Constructor

        #region Functions
        /// <summary>
        /// The body of the answer to Method Path with Body; null answers 404.
        /// </summary>
        protected abstract string Answer(string Method, string Path, string Body);

        private void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext Context;
                try
                {
                    Context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => this.Serve(Context));
            }
        }

        private void Serve(HttpListenerContext Context)
        {
            try
            {
                string Body;
                using (StreamReader Reader = new StreamReader(Context.Request.InputStream, Encoding.UTF8))
                {
                    Body = Reader.ReadToEnd();
                }

                string Result = this.Answer(Context.Request.HttpMethod, Context.Request.Url.AbsolutePath.TrimEnd('/'), Body);

                Context.Response.StatusCode = (Result == null) ? 404 : 200;
                Context.Response.ContentType = "application/json";
                byte[] Data = Encoding.UTF8.GetBytes(Result ?? string.Empty);
                Context.Response.OutputStream.Write(Data, 0, Data.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(this.GetType().Name + ": " + e.Message);
                Context.Response.StatusCode = 500;
            }

            Context.Response.Close();
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
        #endregion Functions
    }
    #endregion HttpStandIn
}
