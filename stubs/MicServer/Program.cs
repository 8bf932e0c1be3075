// Small working replacement for the certificate service: answers
// GET /certificates?token=<token> on 127.0.0.1 with a fresh self-signed certificate for a valid
// token, 401 for any other.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace MicServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: &lt;port&gt; &lt;data endpoint&gt; &lt;valid token&gt; ...
        /// </summary>
        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Answer(listener.GetContext(), args[1], args.Skip(2).ToArray());
                    }
                }
                catch (Exception) when (!listener.IsListening)
                {
                    // closed
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string dataEndpoint, string[] tokens)
        {
            var token = context.Request.QueryString["token"];
            using (var response = context.Response)
            {
                if (context.Request.Url.AbsolutePath != "/certificates" || !tokens.Contains(token))
                {
                    response.StatusCode = 401;
                    return;
                }

                var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(folder);
                var openssl = Process.Start(new ProcessStartInfo("openssl",
                    $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN={token} -keyout key.pem -out cert.pem")
                    { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true });
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                var body = JsonConvert.SerializeObject(new
                {
                    Certificate = PemToDer(Path.Combine(folder, "cert.pem")),
                    PrivateKey = PemToDer(Path.Combine(folder, "key.pem")),
                    DataEndpoint = dataEndpoint
                });
                Directory.Delete(folder, true);
                var bytes = Encoding.UTF8.GetBytes(body);
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private static byte[] PemToDer(string path)
        {
            return Convert.FromBase64String(string.Concat(File.ReadAllLines(path).Where(line => !line.StartsWith("-----"))));
        }
    }
}
