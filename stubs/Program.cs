// Stand-in for the Baikal server, which cannot be had here. It serves only what BackupBaikal
// calls: GET of a calendar's or an address book's export address, read from a data folder that
// holds users.txt ("user:password" lines) and <user>/calendars/<name>.ics and
// <user>/addressbooks/<name>.vcf. Usage: BaikalStub <port> <data folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BaikalStub
{
    class Program
    {
        static void Main(string[] args)
        {
            string dataFolder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Baikal stand-in listening on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                answer(context.Request, context.Response, dataFolder);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Answers /dav.php/calendars/<user>/<calendar>?export and
        /// /dav.php/addressbooks/<user>/<book>?export for the authenticated user's own collections
        /// </summary>
        /// <param name="aRequest"></param>
        /// <param name="aResponse"></param>
        /// <param name="aDataFolder"></param>
        private static void answer(HttpListenerRequest aRequest, HttpListenerResponse aResponse, string aDataFolder)
        {
            string user = authenticatedUser(aRequest.Headers["Authorization"], aDataFolder);
            if (user == null)
            {
                aResponse.StatusCode = 401;
                aResponse.AddHeader("WWW-Authenticate", "Basic realm=\"BaikalDAV\"");
                return;
            }
            string[] parts = aRequest.Url.AbsolutePath.Trim('/').Split('/');
            string kind = parts.Length == 4 && parts[0] == "dav.php" && parts[2] == user ? parts[1] : null;
            string extension = kind == "calendars" ? "ics" : kind == "addressbooks" ? "vcf" : null;
            string file = extension == null ? "" : Path.Combine(aDataFolder, user, kind, parts[3] + "." + extension);
            if (aRequest.HttpMethod != "GET" || aRequest.Url.Query != "?export" || !File.Exists(file))
            {
                aResponse.StatusCode = 404;
                return;
            }
            aResponse.ContentType = (extension == "ics" ? "text/calendar" : "text/vcard") + "; charset=utf-8";
            byte[] content = File.ReadAllBytes(file);
            aResponse.OutputStream.Write(content, 0, content.Length);
        }

        /// <summary>
        /// Returns the user whose Basic credentials match a line of users.txt, else null
        /// </summary>
        /// <param name="aAuthorization"></param>
        /// <param name="aDataFolder"></param>
        /// <returns></returns>
        private static string authenticatedUser(string aAuthorization, string aDataFolder)
        {
            if (aAuthorization == null || !aAuthorization.StartsWith("Basic ")) return null;
            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(aAuthorization.Substring(6)));
            if (!File.ReadAllLines(Path.Combine(aDataFolder, "users.txt")).Contains(credentials)) return null;
            return credentials.Substring(0, credentials.IndexOf(':'));
        }
    }
}
