/*
 * Stand-in for the game's tunnel program (game/stunnel/tstunnel.exe), which the launcher starts
 * hidden with the argument zensaria.conf. It listens on 127.0.0.1:8772 and answers every request
 * with HTTP 200 until it is killed, which is all the launcher's WaitForServer check needs.
 */
using System;
using System.Net;
using System.Text;

static class Tunnel
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8772/");
        listener.Start();
        Console.WriteLine("tunnel stand-in listening on 127.0.0.1:8772, config " + (args.Length > 0 ? args[0] : "(none)"));
        var body = Encoding.ASCII.GetBytes("tunnel ready\n");
        while (true)
        {
            var context = listener.GetContext();
            context.Response.StatusCode = 200;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
