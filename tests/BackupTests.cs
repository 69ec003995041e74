using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace BackupBaikal.Tests
{
    /// <summary>
    /// Starts the Baikal stand-in and runs the built program once against it, as a user does:
    /// its own Main, in a working folder holding a config.json.
    /// </summary>
    public class BackupRun : IDisposable
    {
        public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "data");
        private readonly string tempFolder = Directory.CreateTempSubdirectory().FullName;
        public readonly string DestinationFolder;
        public readonly string Output;
        private readonly Process server;
        private readonly int port;

        public BackupRun()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = start("BaikalStub.dll", AppContext.BaseDirectory, port.ToString(), DataFolder);
            server.StandardOutput.ReadLine();
            // Neither "missing" nor "backup" exists yet, so this run shows whether the program
            // creates the whole path.
            DestinationFolder = Path.Combine(tempFolder, "missing", "backup");
            // The wrong password comes first, so the entries after it show that the run goes on.
            string calendars = entry("calendars/alice/personal", "alice", "alicepass", "alice") + ","
                + entry("calendars/bob/work", "bob", "bobpass", "bob");
            // The name "intruder" lets the test search for any file this rejected entry might have
            // produced.
            string contacts = entry("addressbooks/bob/contacts", "bob", "wrong", "intruder") + ","
                + entry("addressbooks/alice/contacts", "alice", "alicepass", "alice") + ","
                + entry("addressbooks/bob/contacts", "bob", "bobpass", "bob");
            Output = Run(DestinationFolder, calendars, contacts).output;
        }

        /// <summary>
        /// Runs the program in a new working folder with a config.json of these lists; a null list is left out
        /// </summary>
        public static (int exitCode, string output) Run(string aDestinationFolder, string aCalendars, string aContacts)
        {
            string workFolder = Directory.CreateTempSubdirectory().FullName;
            // Gives either nothing or text like `, "calendars": [...]`, placed after
            // destinationfolder; null leaves the key out, while an empty string gives an empty
            // array.
            string list(string aName, string aEntries) => aEntries == null ? "" : ", \"" + aName + "\": [" + aEntries + "]";
            try
            {
                File.WriteAllText(Path.Combine(workFolder, "config.json"), "{ \"destinationfolder\": \"" + aDestinationFolder
                    + "\"" + list("calendars", aCalendars) + list("contacts", aContacts) + " }");
                using Process program = start(Path.Combine(AppContext.BaseDirectory, "BackupBaikal.dll"), workFolder);
                // Output is read to the end before waiting, so a full redirected pipe cannot block
                // the child while this side waits for it to exit.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output);
            }
            finally
            {
                // Runs even when starting or reading the program throws.
                Directory.Delete(workFolder, true);
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
            Directory.Delete(tempFolder, true);
        }

        private string entry(string aCollection, string aUser, string aPass, string aName)
        {
            return "{ \"url\": \"http://localhost:" + port + "/dav.php/" + aCollection + "?export\", \"user\": \"" + aUser
                + "\", \"pass\": \"" + aPass + "\", \"name\": \"" + aName + "\" }";
        }

        private static Process start(string aDll, string aWorkFolder, params string[] aArguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = aWorkFolder, RedirectStandardOutput = true };
            info.ArgumentList.Add(aDll);
            foreach (string argument in aArguments)
                info.ArgumentList.Add(argument);
            return Process.Start(info);
        }
    }

    /// <summary>
    /// The fixture is shared, so every fact here inspects the same single backup run.
    /// </summary>
    public class BackupTests : IClassFixture<BackupRun>
    {
        private readonly BackupRun run;

        public BackupTests(BackupRun aRun)
        {
            run = aRun;
        }

        [Fact]
        public void BacksUpCalendarsIntoACreatedFolder()
        {
            assertSaved("alice.ics", "alice/calendars/personal.ics");
            assertSaved("bob.ics", "bob/calendars/work.ics");
            // Checks that the non-ASCII text in alice's calendar comes through unchanged.
            Assert.Contains("Müller", File.ReadAllText(Directory.GetFiles(run.DestinationFolder, "*_alice.ics").Single()));
        }

        [Fact]
        public void BacksUpContacts()
        {
            assertSaved("alice.vcf", "alice/addressbooks/contacts.vcf");
            assertSaved("bob.vcf", "bob/addressbooks/contacts.vcf");
        }

        [Fact]
        public void WrongPasswordSavesNothingForThatEntryOnly()
        {
            Assert.Contains("Error while fetching bob", run.Output);
            Assert.Empty(Directory.GetFiles(run.DestinationFolder, "*intruder*"));
            // Only the two accepted address book entries, alice's and bob's, may leave .vcf files.
            Assert.Equal(2, Directory.GetFiles(run.DestinationFolder, "*.vcf").Length);
        }

        [Fact]
        public void RelativeDestinationFolderIsRefused()
        {
            (int exitCode, string output) = BackupRun.Run("backup", "{ \"url\": \"http://localhost:1/\", \"user\": \"a\", \"pass\": \"b\", \"name\": \"c\" }", "");
            // The relative path "backup" must stop the program with exit code 1 before any
            // fetching starts.
            Assert.Equal(1, exitCode);
            Assert.Contains("Wrong Destinationfolder format", output);
            Assert.DoesNotContain("Start fetching", output);
        }

        [Fact]
        public void MissingListsCountAsEmpty()
        {
            (int exitCode, string output) = BackupRun.Run(run.DestinationFolder, null, null);
            Assert.Equal(0, exitCode);
            Assert.Contains("Program stop", output);
        }

        private void assertSaved(string aSuffix, string aServerFile)
        {
            // A saved name must be exactly twelve digits, an underscore and the entry's name and
            // extension, as in 202401011230_alice.ics; Single fails if zero or several files
            // match.
            string saved = Directory.GetFiles(run.DestinationFolder)
                .Single(f => Regex.IsMatch(Path.GetFileName(f), @"^\d{12}_" + Regex.Escape(aSuffix) + "$"));
            Assert.Equal(File.ReadAllText(Path.Combine(BackupRun.DataFolder, aServerFile)), File.ReadAllText(saved));
        }
    }
}
