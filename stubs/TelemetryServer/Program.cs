/*
 * Stand-in for the telemetry server: TelemetryServer.exe <prefix>, for example
 * http://127.0.0.1:18080/. Each POST to <prefix>telemetry/data?... has its query and its body
 * printed on standard output, one line each, and is answered 200 when the body is a JSON object
 * with an Events array, else 400 with the reason in the body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TelemetryServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TelemetryServer.exe <prefix>, for example http://127.0.0.1:18080/");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0] + "telemetry/data/");
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                string error = context.Request.HttpMethod != "POST" ? "Only POST is accepted" : Validate(body);
                Console.WriteLine(context.Request.Url.Query);
                Console.WriteLine(body);

                byte[] answer = Encoding.UTF8.GetBytes(error ?? string.Empty);
                context.Response.StatusCode = error == null ? 200 : 400;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Null for a JSON object with an Events array, else the reason it is refused.
        /// </summary>
        private static string Validate(string body)
        {
            object data;
            try
            {
                data = new JavaScriptSerializer().DeserializeObject(body);
            }
            catch (ArgumentException e)
            {
                return "Body is not JSON: " + e.Message;
            }

            var fields = data as IDictionary<string, object>;
            if (fields == null)
            {
                return "Body is not a JSON object";
            }
            if (!fields.TryGetValue("Events", out object events) || !(events is IList))
            {
                return "Body has no Events array";
            }
            return null;
        }
    }
}
