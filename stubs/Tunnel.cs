/*
 * Stand-in for the game's tunnel program (game/stunnel/tstunnel.exe), which the launcher starts
 * hidden with the argument zensaria.conf. It listens on 127.0.0.1:8772 and answers every request
 * with HTTP 200 until it is killed, which is all the launcher's WaitForServer check needs.
 * Each reply says "Connection: close" and the stand-in waits for the caller to close first, so
 * that no socket on port 8772 is left in TIME-WAIT, which Mono lists as a listener and the
 * launcher's port check would take for a tunnel still running.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Tunnel
{
    const string Body = "tunnel ready\n";
    static readonly byte[] Reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + Body.Length + "\r\nConnection: close\r\n\r\n" + Body);

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 8772);
        listener.Start();
        Console.WriteLine("tunnel stand-in listening on 127.0.0.1:8772, config " + (args.Length > 0 ? args[0] : "(none)"));
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Answer(client)) { IsBackground = true }.Start();
        }
    }

    static void Answer(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                client.ReceiveTimeout = 5000;
                var buffer = new byte[4096];
                var request = new StringBuilder();
                int read;
                while (!request.ToString().Contains("\r\n\r\n") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                stream.Write(Reply, 0, Reply.Length);
                while (stream.Read(buffer, 0, buffer.Length) > 0) { }
            }
            catch (Exception) { client.LingerState = new LingerOption(true, 0); }
        }
    }
}
