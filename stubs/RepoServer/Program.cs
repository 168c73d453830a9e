// Stand-in for the package server, which is outside this project. Usage: RepoServer.exe <folder> <port>
// It listens on 127.0.0.1 and serves, from the folder:
//   GET  /repository/{repo}          the file {repo}.list (the repository's list)
//   GET  /repository/{repo}/{file}   the file {repo}/{file} (a package)
//   POST /accountinfo/notify         appends the posted body and its Token header to notify.log
using System;
using System.IO;
using System.Net;
using System.Text;

namespace RepoServer
{
    /// <summary>
    /// Serves requests one at a time in an endless loop; a path of any other shape or a missing
    /// file gets 404, and an exception while handling a request gets 500.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " on port " + args[1]);
            while (true)
            {
                var context = listener.GetContext();
                var parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                var response = context.Response;
                try
                {
                    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/accountinfo/notify")
                    {
                        var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        File.AppendAllText(Path.Combine(folder, "notify.log"), context.Request.Headers["Token"] + " " + body + Environment.NewLine);
                        Send(response, 200, Encoding.UTF8.GetBytes("OK"));
                        continue;
                    }
                    var file = parts.Length == 2 && parts[0] == "repository" ? Path.Combine(folder, Uri.UnescapeDataString(parts[1]) + ".list")
                        : parts.Length == 3 && parts[0] == "repository" ? Path.Combine(folder, Uri.UnescapeDataString(parts[1]), Path.GetFileName(Uri.UnescapeDataString(parts[2])))
                        : null;
                    if (file != null && File.Exists(file))
                        Send(response, 200, File.ReadAllBytes(file));
                    else
                        Send(response, 404, new byte[0]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    try { Send(response, 500, new byte[0]); } catch (Exception) { }
                }
            }
        }

        static void Send(HttpListenerResponse response, int status, byte[] body)
        {
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
