// Stand-in for the licence server, which is not rebuilt: a loopback HTTP server that refuses every
// activate and verify request with 403 and the error body the licence client reads
// ({"message":"license_refused"}). It never issues a lease. Usage: LicenseServerStandIn.exe [port]
// (default 5080); the launcher reaches it only through its own licence-server setting.
using System;
using System.Net;
using System.Text;

internal static class LicenseServerStandIn
{
    private static void Main(string[] args)
    {
        string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080") + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("licence server stand-in on " + prefix + ": refuses every request");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string path = context.Request.Url.AbsolutePath;
            bool licence = context.Request.HttpMethod == "POST"
                && (path.EndsWith("/api/license/activate") || path.EndsWith("/api/license/verify"));
            Console.WriteLine(context.Request.HttpMethod + " " + path + (licence ? " refused" : " not found"));
            byte[] body = Encoding.UTF8.GetBytes(licence ? "{\"message\":\"license_refused\"}" : "{\"message\":\"not_found\"}");
            context.Response.StatusCode = licence ? 403 : 404;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
