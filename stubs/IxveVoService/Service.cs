// Stand-in for the IxveVo service and its public-IP page, which can't be reached here. It answers
// what IxveVoApi sends and reads, nothing more, from state held in memory and loaded from a data file.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxveVoService
{
    public class ServiceData
    {
        [JsonProperty("api_username")]
        public string ApiUsername { get; set; }

        [JsonProperty("api_password")]
        public string ApiPassword { get; set; }

        [JsonProperty("clients")]
        public List<Client> Clients { get; set; }

        public class Client
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }

            /// <summary>
            /// The whitelisted IP.
            /// </summary>
            [JsonProperty("ip")]
            public string IP { get; set; }

            [JsonProperty("active_network")]
            public int ActiveNetwork { get; set; }

            [JsonProperty("networks")]
            public List<Network> Networks { get; set; }
        }

        public class Network
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("network_name")]
            public string NetworkName { get; set; }

            [JsonProperty("ip")]
            public string IP { get; set; }
        }
    }

    public class Service
    {
        private HttpListener listener = new HttpListener();

        /// <summary>
        /// Requests are answered one at a time; tests may replace or edit it between calls.
        /// </summary>
        public ServiceData Data { get; set; }

        public Service(string prefix, ServiceData data)
        {
            listener.Prefixes.Add(prefix);
            Data = data;
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8088/";
            string dataFile = args.Length > 1 ? args[1] : "stubs/IxveVoService/accounts.json";
            new Service(prefix, JsonConvert.DeserializeObject<ServiceData>(File.ReadAllText(dataFile))).Start();
            Console.WriteLine("IxveVo service stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            JObject answer;
            if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath.EndsWith("/reflect.php"))
            {
                string ip = context.Request.RemoteEndPoint.Address.ToString();
                answer = new JObject { ["ip"] = ip, ["clientip"] = ip };
            }
            else if (context.Request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    answer = Answer(JObject.Parse(reader.ReadToEnd()));
                }
            }
            else
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + answer.ToString(Formatting.None));
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private JObject Answer(JObject request)
        {
            if ((string)request["username"] != Data.ApiUsername || (string)request["password"] != Data.ApiPassword)
            {
                return Error("Authentication failed");
            }

            string action = (string)request["action"];
            if (action == "authenticate_user")
            {
                var match = Data.Clients.FirstOrDefault(c => c.Email == (string)request["useremail"] && c.Password == (string)request["userpassword"]);
                return match == null ? Error("Email or password invalid") : Success("userid", match.Id);
            }
            if (action == "getClientIDByEmail")
            {
                var match = Data.Clients.FirstOrDefault(c => c.Email == (string)request["clientemail"]);
                return match == null ? Error("Client not found") : Success("data", match.Id.ToString());
            }

            var client = Data.Clients.FirstOrDefault(c => c.Id == (int?)request["clientid"]);
            if (client == null)
            {
                return Error("Client not found");
            }
            switch (action)
            {
                case "dns_update_ip":
                    client.IP = (string)request["newip"];
                    return Success(null, null);
                case "dns_get_ip":
                    return Success("data", client.IP);
                case "get_active_network":
                    var active = client.Networks.FirstOrDefault(n => n.Id == client.ActiveNetwork);
                    return active == null ? Error("No active network") : Success("data", JObject.FromObject(active));
                case "set_active_network":
                    var network = client.Networks.FirstOrDefault(n => n.Id == (int?)request["network_id"]);
                    if (network == null)
                    {
                        return Error("Network not found");
                    }
                    client.ActiveNetwork = network.Id;
                    return Success(null, null);
                case "get_all_networks":
                    var all = new JArray(client.Networks.Select(n => new JObject { ["id"] = n.Id, ["userid"] = client.Id, ["network_name"] = n.NetworkName, ["ip"] = n.IP }));
                    return Success("data", all);
            }
            return Error("Unknown action");
        }

        private static JObject Success(string name, JToken value)
        {
            var answer = new JObject { ["result"] = "success" };
            if (name != null)
            {
                answer[name] = value;
            }
            return answer;
        }

        private static JObject Error(string message)
        {
            return new JObject { ["result"] = "error", ["message"] = message };
        }
    }
}
