/*
 * Runs the built program end to end and checks what it does to the machine's local groups. Each
 * run copies the program into a new temporary folder with a config that names the groups and the
 * separator, starts it under Mono, and returns its console output. Log then reads the log file
 * from that last run's folder. The tests check /etc/group, the log and the output. Dispose deletes
 * both test groups after each test, whatever it did.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace ObreLio.Tests
{
    // Runs the built program under Mono, as root, from a fresh folder with its own settings.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test's output folder, where the built program and its files are
        /// expected.
        /// </summary>
        static readonly string Bin = Path.Combine(AppContext.BaseDirectory, "../../../../bin");
        /// <summary>
        /// Random names keep tests from clashing with real groups or with each other: "obt" plus
        /// the first 8 hex digits of a new Guid.
        /// </summary>
        readonly string a = NewName(), b = NewName();
        string dir;

        static string NewName()
        {
            return "obt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Every call makes a new folder and overwrites dir, so Log reads only the most recent
        /// run's log. The mode is applied only when a user is given, so that this user can or
        /// cannot write in the folder.
        /// </summary>
        Process Start(string groups, string separator, string args, string user = null, int mode = 511)
        {
            dir = Directory.CreateTempSubdirectory("ObreLio").FullName;
            if (user != null)
                File.SetUnixFileMode(dir, (UnixFileMode)mode); // 511 is rwxrwxrwx
            foreach (string file in Directory.GetFiles(Bin))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(dir, "ObreLio.exe.config"), "<configuration><appSettings><add key=\"DefualtGroup\" value=\""
                + groups + "\"/><add key=\"Separator\" value=\"" + separator + "\"/></appSettings></configuration>");
            // For a user the command becomes "runuser -u user -- mono ObreLio.exe args", so the
            // program runs without root.
            var start = new ProcessStartInfo(user == null ? "mono" : "runuser", (user == null ? "" : "-u " + user + " -- mono ") + "ObreLio.exe " + args);
            start.WorkingDirectory = dir;
            start.RedirectStandardOutput = true;
            start.RedirectStandardInput = true;
            return Process.Start(start);
        }

        string Run(string groups, string separator, string args, string user = null, int mode = 511)
        {
            using (Process process = Start(groups, separator, args, user, mode))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string Log()
        {
            // The program's log is read as UTF-16, the encoding it is expected to be written in.
            return File.ReadAllText(Path.Combine(dir, "obrelioLog.txt"), Encoding.Unicode);
        }

        static bool Exists(string group)
        {
            // Matching "name:" keeps a longer group that merely starts with the name from
            // counting.
            return File.ReadAllLines("/etc/group").Any(line => line.StartsWith(group + ":"));
        }

        public void Dispose()
        {
            // Exit codes are not checked, so groupdel failing on a group a test never made or
            // already deleted does no harm.
            foreach (string group in new[] { a, b })
                Process.Start("groupdel", group).WaitForExit();
        }

        [Fact]
        public void CreatesAndListsGroups()
        {
            string[] output = Run(a + ";" + b, ";", "").Split('\n');

            Assert.True(Exists(a) && Exists(b));
            Assert.Contains("Successfully added group " + a, Log());
            Assert.Contains("Successfully added group " + b, Log());
            Assert.Contains("--------- All Windows Groups ---------------", Log());
            Assert.Contains(a, output);
            Assert.Contains(b, output);
            // Output lines are compared whole, so the user nobody, found in /etc/passwd, must not
            // show up as a line.
            Assert.DoesNotContain("nobody", output);
        }

        [Fact]
        public void DeletesGroups()
        {
            string output = Run(a + ";" + b, ";", "/D");

            Assert.False(Exists(a) || Exists(b));
            Assert.Contains("Successfully deleted group " + a, output);
            Assert.Contains("Successfully deleted group " + b, output);
        }

        [Fact]
        public void PausesUntilALineIsGiven()
        {
            using (Process process = Start(a, ";", "/P"))
            {
                // Still running after 3 seconds means the program is waiting for input, not
                // finished.
                Assert.False(process.WaitForExit(3000));
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(10000));
            }
        }

        [Fact]
        public void LogsAnExistingGroupAndAddsTheOther()
        {
            Run(a, ";", "");
            // The second run's new folder logs only that run, so the message for the existing
            // group comes from it.
            Run(a + ";" + b, ";", "");

            Assert.Contains("groupadd: group '" + a + "' already exists", Log());
            Assert.Contains("Successfully added group " + b, Log());
        }

        [Fact]
        public void SplitsOnEachSeparatorCharacterAndKeepsEmptyEntries()
        {
            // ";," splits on each character, so "a;,b" gives a, an empty entry and b; the empty
            // one is passed on and fails.
            Run(a + ";," + b, ";,", "");
            Assert.Contains("groupadd: '' is not a valid group name", Log());
            Assert.True(Exists(a) && Exists(b));

            string output = Run(a + ";," + b, ";,", "/D");
            // The empty entry fails, but the run goes on and still deletes both real groups.
            Assert.Contains("Error:   Delete failed.", output);
            Assert.False(Exists(a) || Exists(b));
        }

        [Fact]
        public void GivesTheAdministratorHintWithoutRights()
        {
            // With mode 511 nobody can write the log but cannot change /etc/group, so groupadd
            // exits with 10 and the hint is logged.
            Run(a, ";", "", "nobody");

            Assert.Contains("Please run program as administrator", Log());
            Assert.False(Exists(a));

            // Where the log can't be written, the messages go to the console and the run goes on.
            string[] output = Run(a, ";", "", "nobody", 493).Split('\n'); // rwxr-xr-x
            Assert.Contains("root", output);
        }
    }
}
