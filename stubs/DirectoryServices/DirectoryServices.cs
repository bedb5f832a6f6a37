// Stand-in for System.DirectoryServices' WinNT provider (ADSI), which only Windows has. It serves
// this Linux machine's own local accounts whatever the path: users from /etc/passwd, groups from
// /etc/group, and hands group changes on to groupadd and groupdel. Only what ObreLio calls is here.
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace System.DirectoryServices
{
    /// <summary>
    /// Unlike the real CommitChanges, which writes every pending change of an entry, this one only
    /// creates a group that Add made, once; entries read from the files, or already committed,
    /// change nothing.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        bool isNew;

        public DirectoryEntry(string path)
        {
        }

        internal DirectoryEntry(string name, string schemaClassName, bool isNew)
        {
            Name = name;
            SchemaClassName = schemaClassName;
            this.isNew = isNew;
        }

        public string Name { get; private set; }

        public string SchemaClassName { get; private set; }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(); }
        }

        public void CommitChanges()
        {
            if (isNew)
            {
                DirectoryEntries.Run("groupadd", Name);
                isNew = false;
            }
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        internal DirectoryEntries()
        {
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(name, schemaClassName, true);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            // Each lookup reads both account files anew, so a group made or removed a moment
            // before is seen.
            foreach (DirectoryEntry entry in this)
            {
                if (entry.Name == name && string.Equals(entry.SchemaClassName, schemaClassName, StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            throw new DirectoryServicesCOMException("No " + schemaClassName + " named '" + name + "' on this machine.");
        }

        public void Remove(DirectoryEntry entry)
        {
            Run("groupdel", entry.Name);
        }

        public IEnumerator GetEnumerator()
        {
            foreach (string line in File.ReadAllLines("/etc/passwd"))
                yield return new DirectoryEntry(line.Split(':')[0], "User", false);
            foreach (string line in File.ReadAllLines("/etc/group"))
                yield return new DirectoryEntry(line.Split(':')[0], "Group", false);
        }

        internal static void Run(string tool, string name)
        {
            var start = new ProcessStartInfo(tool, "'" + name + "'");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEnd().Trim();
                process.WaitForExit();
                // 10: the tool cannot lock /etc/group, which is what a user who isn't root gets.
                if (process.ExitCode == 10)
                    throw new UnauthorizedAccessException("Access is denied. " + error);
                if (process.ExitCode != 0)
                    throw new DirectoryServicesCOMException(error);
            }
        }
    }

    public class DirectoryServicesCOMException : Exception
    {
        public DirectoryServicesCOMException(string message) : base(message)
        {
        }
    }
}
