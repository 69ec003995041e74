using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Newtonsoft.Json;
using System.Threading;
using System.Text.RegularExpressions;

namespace BackupBaikal
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Program start");

            Console.WriteLine("Parsing config");
            config myconfig = JsonConvert.DeserializeObject<config>(File.ReadAllText("config.json"));
            string destinationfolder = myconfig.destinationfolder;
            destinationfolder = pathAddBackslash(destinationfolder);
            // The trailing separator must be added first, because on Windows the drive check needs
            // the form "X:\" in the first three characters.
            if (!IsValidPath(destinationfolder))
            {
                Console.WriteLine("Wrong Destinationfolder format. Please Check config.json.");
                Console.WriteLine("Tip: Backslashes have to be quoted e.g. c:\\\\testfolder\\\\testsubfolder.");
                Environment.Exit(1);
            }


            // A list missing from config.json stays null and counts as empty.
            for (int i = 0; i < (myconfig.calendars?.Count ?? 0); i++)
            {
                Console.WriteLine("Start fetching calendars of " + myconfig.calendars[i].name);
                getCalendar(myconfig.calendars[i].url, myconfig.calendars[i].user, 
                    myconfig.calendars[i].pass, myconfig.calendars[i].name, destinationfolder);
                Console.WriteLine("Stopped fetching calendars of "+ myconfig.calendars[i].name);
            }

            for (int i = 0; i < (myconfig.contacts?.Count ?? 0); i++)
            {
                Console.WriteLine("Start fetching contacts of " + myconfig.contacts[i].name);
                getContacts(myconfig.contacts[i].url, myconfig.contacts[i].user, 
                    myconfig.contacts[i].pass, myconfig.contacts[i].name, destinationfolder);
                Console.WriteLine("Stopped fetching contacts of " + myconfig.contacts[i].name);
            }
            Console.WriteLine("Program stop");

            // Keeps the console window open for five seconds so the output can be read.
            Thread.Sleep(5000);

        }

        /// <summary>
        /// Fetches contacts from url with username and password
        /// </summary>
        /// <param name="aUrl"></param>
        /// <param name="aUser"></param>
        /// <param name="aPassword"></param>
        /// <param name="aName"></param>
        /// <param name="aDestinationFolder"></param>
        private static void getContacts(string aUrl, string aUser, string aPassword, string aName, string aDestinationFolder)
        {
            string result = getContent(aUrl, aUser, aPassword);
            if (result != null)
            {
                Console.WriteLine("Saved " + aUrl);
                save(result, aName, "vcf", aDestinationFolder);
            }
            else
                Console.WriteLine("Error while fetching " + aUser);
        }

        /// <summary>
        /// Fetch calendars from url with username and password
        /// </summary>
        /// <param name="aUrl"></param>
        /// <param name="aUser"></param>
        /// <param name="aPassword"></param>
        /// <param name="aName"></param>
        /// <param name="aDestinationFolder"></param>
        private static void getCalendar(String aUrl, string aUser, string aPassword, string aName, string aDestinationFolder)
        {
            string result = getContent(aUrl, aUser, aPassword);
            if (result != null)
            {
                Console.WriteLine("Saved " + aUrl);
                save(result, aName, "ics", aDestinationFolder);
            }
            else
                Console.WriteLine("Error while fetching " + aUser);
        }

        /// <summary>
        /// Opens connection to url with user and password and fetches content
        /// </summary>
        /// <param name="aUrl"></param>
        /// <param name="aUser"></param>
        /// <param name="aPassword"></param>
        /// <returns></returns>
        private static String getContent(String aUrl, string aUser, string aPassword)
        {
            try
            {
                // These settings are process-wide, so setting them on every call changes nothing
                // after the first.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                MemoryStream result = new MemoryStream();
                Byte[] readBuff = new Byte[8192];
                HttpWebRequest actReq = (HttpWebRequest)WebRequest.Create(aUrl);
                actReq.Credentials = new NetworkCredential(aUser, aPassword);
                // A non-success HTTP status throws a WebException, which the catch below turns
                // into a null result.
                using Stream actReqStream = actReq.GetResponse().GetResponseStream();

                int actCount = 0;
                do
                {
                    actCount = actReqStream.Read(readBuff, 0, readBuff.Length);
                    if (actCount != 0)
                    {
                        result.Write(readBuff, 0, actCount);
                    }
                } while (actCount > 0);

                // The whole response is decoded at once, so a character split across two reads
                // stays whole; iCalendar and vCard text is UTF-8.
                return Encoding.UTF8.GetString(result.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Saves content as file to path
        /// </summary>
        /// <param name="aContent"></param>
        /// <param name="aUser"></param>
        /// <param name="aExtension"></param>
        /// <param name="aPath"></param>
        private static void save(String aContent, string aUser, string aExtension, string aPath)
        {
            // Timestamp has minute resolution, so two saves with the same name and extension
            // within one minute overwrite the same file.
            string fileName = aPath + DateTime.Now.ToString("yyyyMMddHHmm");
            // Example: "C:\backup\" + "202401151230" + "_" + "alice" + ".ics" gives
            // "C:\backup\202401151230_alice.ics".
            System.IO.File.WriteAllText(fileName + "_" + aUser + "." + aExtension, aContent);
        }

        /// <summary>
        /// Checks if path is valid and creates the directory if it does not exist
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static bool IsValidPath(string path)
        {
            // Expects a trailing separator already appended; "C:" alone is too short and fails.
            if (path.Length < 3) return false;
           
            // Where the separator is '/', a path rooted at "/" passes as the drive does on Windows.
            bool slashRooted = Path.DirectorySeparatorChar == '/';
            Regex driveCheck = new Regex(slashRooted ? "^/" : @"^[a-zA-Z]:\\$");
           
            // Only drive-rooted paths such as "C:\" pass (on Windows); UNC paths and relative paths
            // are rejected.
            if (!driveCheck.IsMatch(path.Substring(0, 3))) return false;
            
            string strTheseAreInvalidFileNameChars = new string(Path.GetInvalidPathChars());
            // Colon and, on Windows, slash are added so only the first three characters may contain
            // them, which rejects forward slashes anywhere after the drive.
            strTheseAreInvalidFileNameChars += (slashRooted ? ":" : ":/") + @"?*" + "\"";
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(strTheseAreInvalidFileNameChars) + "]");
            // Checks only the text after "X:\", where the drive colon is excluded.
            if (containsABadCharacter.IsMatch(path.Substring(3, path.Length - 3))) return false;

            DirectoryInfo dir = new DirectoryInfo(Path.GetFullPath(@path));
            // Besides checking, this creates the folder, so a valid path always exists on return.
            if (!dir.Exists)
                Directory.CreateDirectory(Path.GetFullPath(@path));


            return true;
        }

        /// <summary>
        /// Appends Backslash at the end of path if not there
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string pathAddBackslash(string path)
        {
            string DirectorySeparatorChar = Path.DirectorySeparatorChar.ToString();
            string AltDirectorySeparatorChar = Path.AltDirectorySeparatorChar.ToString();

            // Only trailing whitespace is trimmed; leading whitespace stays and then fails the
            // drive check.
            path = path.TrimEnd();

            // Exit the function if the string already ends with the desired slash character(s).
            if (path.EndsWith(DirectorySeparatorChar) ||
                path.EndsWith(AltDirectorySeparatorChar)) return path;

            // If the path uses alternate slash characters, append one; otherwise add the default slash
            if (path.Contains(AltDirectorySeparatorChar))
                return path + AltDirectorySeparatorChar;
            else
                return path + DirectorySeparatorChar;
        }
    }
}
