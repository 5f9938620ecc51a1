// STAND-IN for the remote key-injection web service, which these machines cannot reach. A small HTTP
// server on 127.0.0.1 that answers the four GET paths device_startRKI calls, under its base address:
//     authorize/{serial}/{firmware}  -> Result, Command
//     step1/{hostData}               -> Result, Command4
//     step2/{serial}/{deviceData}    -> Result, Command5
//     step3/{serial}/{deviceData}    -> Result
// It hands out the reader commands it was started with and holds no key material. Told to refuse at a
// step, it answers that step with Result FAIL and the Error Code it was given.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RkiService
{
    public class RkiServiceStub : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> commands = new Dictionary<string, string>();
        readonly string refuseAt, errorCode;

        public readonly string baseUrl;

        /// <summary>The paths asked for, below the base address, in order.</summary>
        public readonly List<string> requests = new List<string>();

        public RkiServiceStub(string command, string command4, string command5, string refuseAt = null, string errorCode = null, int port = 0)
        {
            commands["authorize"] = "\"Command\":\"" + command + "\"";
            commands["step1"] = "\"Command4\":\"" + command4 + "\"";
            commands["step2"] = "\"Command5\":\"" + command5 + "\"";
            commands["step3"] = null;
            this.refuseAt = refuseAt;
            this.errorCode = errorCode;

            if (port == 0)
            {
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            baseUrl = "http://127.0.0.1:" + port + "/rki/";
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath.Substring(new Uri(baseUrl).AbsolutePath.Length);
                lock (requests)
                    requests.Add(path);

                string step = path.Split('/')[0];
                string json = null;
                if (step == refuseAt)
                    json = "{\"Result\":\"FAIL\",\"Error Code\":\"" + errorCode + "\"}";
                else if (commands.ContainsKey(step))
                    json = "{\"Result\":\"Success\"" + (commands[step] != null ? "," + commands[step] : "") + "}";

                context.Response.StatusCode = json == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(json ?? "");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
