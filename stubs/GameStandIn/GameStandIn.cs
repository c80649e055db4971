// Stand-in for the game, a Unity program that these machines lack and that is not rebuilt. Placed
// as Game.exe beside Game_Data/globalgamemanagers next to IXSATIA.exe, the manager finds and
// starts it. It asks for its launch profile with the project's own IxsatiaLaunchPipe.Query and
// says what it got; given --user NAME --server N [--text TEXT] [--port P] it links to the manager
// on 127.0.0.1 (port 772 unless given) with cmd 0, 2020 and 2007 and prints every command it
// receives until the manager closes the link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using NroProtocol;

internal static class GameStandIn
{
    private static int Main(string[] args)
    {
        string pipe = Environment.GetEnvironmentVariable(IxsatiaLaunchPipe.PipeVariable);
        if (pipe != null)
        {
            try
            {
                int manager;
                int.TryParse(Environment.GetEnvironmentVariable(IxsatiaLaunchPipe.ManagerVariable), out manager);
                IxsatiaLaunchProfile profile = IxsatiaLaunchPipe.Query(pipe, manager, AppDomain.CurrentDomain.BaseDirectory);
                Console.WriteLine(profile == null ? "launch profile: refused"
                    : "launch profile: " + profile.Account + " tab " + profile.Tab + " server " + profile.ServerIndex + " " + profile.Host + ":" + profile.Port);
            }
            catch (Exception ex)
            {
                Console.WriteLine("launch profile: not reached (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
        string user;
        if (!options.TryGetValue("--user", out user)) return 0;
        string value;
        int server = options.TryGetValue("--server", out value) ? int.Parse(value) : -1;
        int port = options.TryGetValue("--port", out value) ? int.Parse(value) : 772;
        JavaScriptSerializer json = new JavaScriptSerializer();
        using (TcpClient client = new TcpClient("127.0.0.1", port))
        using (NetworkStream stream = client.GetStream())
        using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
        {
            StringBuilder hello = new StringBuilder();
            hello.Append(json.Serialize(new { cmd = 0, data = user })).Append('\n');
            hello.Append(json.Serialize(new { cmd = 2020, data = new { server = server } })).Append('\n');
            if (options.TryGetValue("--text", out value))
                hello.Append(json.Serialize(new Dictionary<string, object> { { "cmd", 2007 }, { "data", new Dictionary<string, string> { { "1", value } } } })).Append('\n');
            byte[] bytes = Encoding.UTF8.GetBytes(hello.ToString());
            stream.Write(bytes, 0, bytes.Length);
            Console.WriteLine("linked as " + user + " on server " + server);
            string line;
            while ((line = reader.ReadLine()) != null) Console.WriteLine("received " + line);
            Console.WriteLine("link closed");
        }
        return 0;
    }
}
