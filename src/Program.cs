/*
 * Creates the local Windows groups named in the app settings, lists every group on the machine,
 * and can then delete the configured groups. Main reads its switches and then calls CreateGroup,
 * ListAllGroups and, with /D, DeleteGroups, in that order. All three bind to the same WinNT path
 * and get their names from GetDefaultGroupName. Outcomes and errors are appended to a Unicode log
 * through WriteLog, and AccessError adds a permission hint to any message that mentions access.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.DirectoryServices;
using System.IO;
using System.Configuration;

namespace ObreLio
{
    static class Program
    {
        // Change it to local machine
        static string path = string.Concat("WinNT://", Environment.MachineName);
        /// <summary>
        /// Only the file name is lowercased and its ".exe" replaced, so "App.exe" gives "appLog.txt"
        /// beside the executable; the folders keep their case.
        /// </summary>
        static string logPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Path.GetFileName(Application.ExecutablePath).ToLower().Replace(".exe", "Log.txt"));

        [STAThread]
        static void Main(string[] args)
        {
            //Check whether to delete group.
            var shouldPause = false;
            var shouldDelete = false;
            if (args.Length > 0)
            {
                for (var i = 0; i < args.Length; i++)
                {
                    // Matching ignores case and surrounding spaces, so " /p" and "-P" both set the
                    // pause; unknown arguments are skipped without a message.
                    var arg = args[i].ToUpperInvariant().Trim();
                    switch (arg)
                    {
                        case "/P":
                        case "-P":
                            shouldPause = true;
                            break;
                        case "/D":
                        case "-D":
                            shouldDelete = true;
                            break;
                    }
                }
            }

            // Creation runs before the listing, so new groups appear in it; with /D they are
            // removed only after being listed, so one run adds, shows and deletes them.
            CreateGroup();
            ListAllGroups();

            // Delete group
            if (shouldDelete) DeleteGroups();

            // Waits for a line of console input before the program ends.
            if (shouldPause) Console.ReadLine();
        }

        static void CreateGroup()
        {
            string[] defaultGroup = GetDefaultGroupName();
            using (DirectoryEntry localdirectory = new DirectoryEntry(path))
            {
                foreach (string g in defaultGroup)
                {
                    try
                    {
                        // Children.Add only builds the entry, and the group exists once
                        // CommitChanges runs; an existing name or other directory error is caught
                        // below and logged, and the loop goes on to the next name.
                        using (DirectoryEntry dirEntry = localdirectory.Children.Add(g, "group"))
                        {
                            dirEntry.CommitChanges();
                        }
                        WriteLog("Successfully added group " + g);
                    }
                    catch (DirectoryServicesCOMException e)
                    {
                        WriteLog(e.Message);
                    }
                    catch (Exception e)
                    {
                        // Any other failure goes through AccessError so that permission problems
                        // get the hint.
                        AccessError(e.Message);
                    }
                }
            }
        }

        static void ListAllGroups()
        {
            try
            {
                using (DirectoryEntry localDirectory = new DirectoryEntry(path))
                {
                    WriteLog("--------- All Windows Groups ---------------");
                    foreach (DirectoryEntry childEntry in localDirectory.Children)
                    {
                        // Each enumerated child is its own entry and is disposed after its check.
                        using (childEntry)
                        {
                            // The machine container also holds non-group objects; only entries
                            // whose schema class is "Group" are printed and logged.
                            if (childEntry.SchemaClassName == "Group")
                            {
                                System.Console.WriteLine(childEntry.Name);
                                WriteLog(childEntry.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AccessError (e.Message);
            }
        }

        static void DeleteGroups()
        {
            string[] defaultGroup = GetDefaultGroupName();
            using (DirectoryEntry localdirectory = new DirectoryEntry(path))
            {
                foreach (string g in defaultGroup)
                {
                    try
                    {
                        // Find throws when the group is absent, which lands in the catch below, so
                        // a missing group is reported and the loop moves on.
                        using (DirectoryEntry group = localdirectory.Children.Find(g, "group"))
                        {
                            localdirectory.Children.Remove(group);
                            // The removal is committed on the parent container, once per group.
                            localdirectory.CommitChanges();
                        }
                        Console.WriteLine("Successfully deleted group " + g);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error:   Delete failed.");
                        AccessError(e.Message);
                    }
                }
            }
        }

        // Get groups names that are configed in App.config
        static string[] GetDefaultGroupName()
        {
            //Get default group name
            string groupname = ConfigurationManager.AppSettings["DefualtGroup"];
            string separator = ConfigurationManager.AppSettings["Separator"];
            // Every character of the Separator setting is a delimiter, so a separator of ";,"
            // splits "A;B,C" into three names; adjacent separators yield empty names.
            return groupname.Split(separator.ToCharArray());
        }

        static void AccessError(string message)
        {
            // The check ignores case, so both "Access is denied." and "access" trigger the hint.
            if (message.ToLower().Contains("access"))
                WriteLog(message + " Please run program as administrator or check with system administrator if user has proper permisson.");
            else
                WriteLog(message);
        }

        static void WriteLog(string text)
        {
            StreamWriter writer = null;
            try
            {
                // The log is reopened in append mode with UTF-16 on each call; any open or write
                // error is printed to the console instead of thrown, so logging never ends the
                // run.
                writer = new StreamWriter(logPath, true, System.Text.Encoding.GetEncoding("Unicode"));
                writer.WriteLine(text);
                writer.Flush();
            }
            catch (Exception e)
            { Console.WriteLine(e.Message); }
            finally
            {
                // Closing in finally releases the file even after a failed write, so the next call
                // can open it again.
                if (writer != null) writer.Close();
            }
        }

    }
}
