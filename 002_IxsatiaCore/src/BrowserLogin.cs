/*
 * Signs a user in through the browser and returns a token and spid. LoginAsync listens on a
 * loopback port, opens the authorization URL, and waits for a redirected GET request carrying a
 * code and state. It accepts only a request that passes the checks, answers every request with a
 * small HTML page, and then passes the code to ExchangeAsync. ExchangeAsync runs the Java helper,
 * writes the code and callback URI to it in Wire framing, and reads the token and spid back.
 * Limits nest: five minutes for the whole login, three seconds per connection, and 35 seconds for
 * the exchange.
 */
namespace Ixsatia.Core;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

public sealed class BrowserLogin
{
    private readonly string java;
    private readonly string helper;
    private readonly Action<string>? open;

    /// <summary>
    /// openBrowser, when given, receives the authorization URL in place of a shell launch.
    /// </summary>
    public BrowserLogin(string javaPath, string helperJar, Action<string>? openBrowser = null)
    {
        java = javaPath;
        helper = helperJar;
        open = openBrowser;
    }

    public async Task<(string Token, string Spid)> LoginAsync(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        Check();
        // The five-minute limit covers both accepting connections and the exchange, because both
        // use this token.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cancellation.CancelAfter(TimeSpan.FromMinutes(5));
        // Port 0 lets the OS pick a free port, and the listener allows a backlog of eight pending
        // connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(8);
        try
        {
            // Built from the port actually bound, then sent both in the authorization URL and to
            // the exchange.
            var uri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{Launcher.AuthPath}";
            var states = new LoginStates();
            // The state token goes into the authorization URL, and a callback is accepted only if
            // states.Claim accepts its state value.
            var stateToken = states.Begin(DateTimeOffset.UtcNow);
            var authorization = $"{Launcher.AuthorizeUrl}?redirect_uri={Uri.EscapeDataString(Launcher.RedirectUri)}&stsMediaType=2&redirect_uri_for_post_token_success={Uri.EscapeDataString(uri)}&xweb_channel=XWEB&idc_unit=prod_lcp_tx&xweb_a2_available_token_type=H&service_type=2&teenagers_state=1&csrf_state={stateToken}";
            if (open is { } launch)
            {
                launch(authorization);
            }
            else
            {
                Process.Start(new ProcessStartInfo(authorization) { UseShellExecute = true });
            }
            // Loops until one request is accepted, and a rejected or failed connection just moves
            // on to the next accept.
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(cancellation.Token);
                using var stream = client.GetStream();
                using var linkedRead = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                // Caps reading and replying on one connection at three seconds, so a stalled
                // client cannot hold up the accept loop.
                linkedRead.CancelAfter(TimeSpan.FromSeconds(3));
                string? code = null;
                var accepted = false;
                try
                {
                    using var bytes = new MemoryStream();
                    var buffer = new byte[1];
                    // Reads one byte at a time, stopping at end of stream, at 8192 bytes, or at
                    // the blank line after the headers. Any request body is never read.
                    while (bytes.Length < 8192)
                    {
                        if (await stream.ReadAsync(buffer, linkedRead.Token) == 0) break;
                        bytes.Write(buffer);
                        if (bytes.Length >= 4 && Encoding.ASCII.GetString(bytes.GetBuffer(), (int)bytes.Length - 4, 4) == "\r\n\r\n") break;
                    }
                    // Splits the first line, for example "GET /p?code=x&state=y HTTP/1.1", into
                    // method, target and version.
                    var parts = Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n")[0].Split(' ');
                    // Prefixing the loopback host makes the target parseable, so the path is
                    // compared without its query.
                    if (parts.Length == 3 && parts[0] == "GET" && Uri.TryCreate("http://127.0.0.1" + parts[1], UriKind.Absolute, out var callback) && callback.AbsolutePath == Launcher.AuthPath)
                    {
                        var values = HttpUtility.ParseQueryString(callback.Query);
                        code = values["code"];
                        var candidate = values["state"];
                        // The code must be 1 to 1024 printable ASCII characters with no comma.
                        // Claim runs only after the code passes, because && short-circuits.
                        accepted = code is { Length: >= 1 and <= 1024 } && code.All(c => c is >= (char)33 and <= (char)126 and not ',') && candidate is not null && states.Claim(candidate, DateTimeOffset.UtcNow);
                    }
                    var body = Encoding.UTF8.GetBytes(accepted
                        ? "<!doctype html><title>Ixsatia</title><main><h1>Sign in complete</h1><p>Return to the launcher.</p><script>setTimeout(()=>window.close(),500)</script></main>"
                        : "<!doctype html><title>Ixsatia</title><main><h1>Waiting</h1><p>This sign-in response was ignored.</p></main>");
                    var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {(accepted ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");
                    await stream.WriteAsync(header, linkedRead.Token);
                    await stream.WriteAsync(body, linkedRead.Token);
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
                catch (IOException) { }
                if (accepted)
                {
                    return await ExchangeAsync(code!, uri, cancellation.Token);
                }
            }
        }
        finally
        {
            // Runs on success, cancellation and every exception.
            listener.Stop();
        }
    }

    public async Task<(string Token, string Spid)> ExchangeAsync(string code, string uri, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        Check();
        var p = new ProcessStartInfo(java) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Removes inherited IXSATIA_ auth, mod and automation variables so the helper never sees
        // them.
        foreach (var name in p.Environment.Keys.ToArray())
        {
            // The helper also never sees IXSATIA_AUTOMATION_ADDRESS, IXSATIA_AUTOMATION_TOKEN or
            // IXSATIA_AUTOMATION_CONFIG.
            if (name.StartsWith("IXSATIA_AUTH_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("IXSATIA_MOD_", StringComparison.OrdinalIgnoreCase) || name == "IXSATIA_AUTOMATION_ADDRESS" || name == "IXSATIA_AUTOMATION_TOKEN" || name == "IXSATIA_AUTOMATION_CONFIG") p.Environment.Remove(name);
        }
        // JVM system properties come first, then the helper path and the "exchange" command word.
        foreach (var part in new[] { "-Dsun.net.httpserver.maxReqTime=5", "-Dsun.net.httpserver.maxRspTime=5", "-Djdk.internal.httpclient.disableHostnameVerification=false", "-Djava.net.useSystemProxies=false", helper, "exchange" }) p.ArgumentList.Add(part);
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        source.CancelAfter(TimeSpan.FromSeconds(35));
        Process started;
        try
        {
            // A null process and any start exception both become HelperStartFailed.
            started = Process.Start(p) ?? throw new IOException("exchange process");
        }
        catch
        {
            throw new BrowserLoginException(BrowserLoginFailure.HelperStartFailed);
        }
        using Process process = started;
        try
        {
            // Discards stderr as it arrives, so the helper cannot block on a full error pipe.
            var drain = Task.Run(async () => { var characters = new char[1024]; while (await process.StandardError.ReadAsync(characters, source.Token) > 0) Array.Clear(characters); }, source.Token);
            Wire.WriteString(process.StandardInput.BaseStream, code);
            Wire.WriteString(process.StandardInput.BaseStream, uri);
            // Closing stdin tells the helper that its two inputs are complete.
            process.StandardInput.Close();
            var readTask = Task.Run(() =>
            {
                var token = Wire.ReadString(process.StandardOutput.BaseStream, 512);
                var spid = Wire.ReadString(process.StandardOutput.BaseStream, 64);
                AccountStore.Validate(token, spid);
                // The token and spid must be the whole output, so any extra byte fails the
                // exchange.
                if (process.StandardOutput.BaseStream.ReadByte() != -1) throw new InvalidDataException("exchange response");
                return (token, spid);
            }, source.Token);
            // WaitAsync lets the 35-second timeout end the wait even while the blocking read is
            // still running.
            var read = await readTask.WaitAsync(source.Token);
            await process.WaitForExitAsync(source.Token);
            await drain;
            // A nonzero exit fails the exchange even if a valid token was already read.
            if (process.ExitCode != 0) throw new IOException("exchange process");
            return read;
        }
        catch
        {
            try
            {
                // Killing the whole process tree also unblocks the read task and the stderr drain.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { } // The process exited between the exception and cleanup.
            catch (Win32Exception) { }
            // Only a caller cancellation shows up as cancellation. The 35-second timeout and all
            // other errors become ExchangeFailed.
            if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
            throw new BrowserLoginException(BrowserLoginFailure.ExchangeFailed);
        }
    }

    private void Check()
    {
        // A missing helper is reported before a missing Java.
        if (!File.Exists(helper)) throw new BrowserLoginException(BrowserLoginFailure.MissingHelper);
        if (!File.Exists(java)) throw new BrowserLoginException(BrowserLoginFailure.MissingJava);
    }
}
