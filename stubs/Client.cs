/*
 * Stand-in for the game client (game/client/ZensaRia.exe), which the launcher runs once the tunnel
 * answers. It requests http://127.0.0.1:8772/ and exits with 0 when the tunnel answered with 200,
 * and with 2 when it did not; the launcher returns that code.
 */
using System;
using System.Net;

static class Client
{
    static int Main()
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8772/");
            request.Proxy = null;
            request.Timeout = 5000;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Console.WriteLine("client stand-in: tunnel answered " + (int)response.StatusCode);
                return response.StatusCode == HttpStatusCode.OK ? 0 : 2;
            }
        }
        catch (WebException error)
        {
            Console.WriteLine("client stand-in: tunnel did not answer: " + error.Message);
            return 2;
        }
    }
}
