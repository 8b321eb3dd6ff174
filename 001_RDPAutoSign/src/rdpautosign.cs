/*
 * Watches a configured folder for new .rdp files, checks that every connection target in each file
 * matches an allowed pattern, and signs approved files with rdpsign.exe. start checks write
 * access, then wires a FileSystemWatcher whose Created events drive RDPCreated, which reads the
 * file through FileWaitOpen and passes approved names to signrdp. Signed files are renamed with a
 * signed_ prefix, which RDPCreated skips, while rejected or unconfirmed files are deleted. The
 * watcher, folder and certificate id are static fields set by start, so start must run before any
 * event or OnStop.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace RDPAutoSign
{
    public class rdpautosign : ServiceBase
    {
        public static FileSystemWatcher fsw;
        public static string watchfolder = "";
        public static string certid = "";
        private System.ComponentModel.IContainer components = null;

        public rdpautosign()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            start();
        }

        public void start()
        {
            log("RDP Auto Sign Starting...");

            // Removes spaces, question marks and every non-ASCII character from the configured
            // thumbprint before it goes onto the rdpsign command line. For example, "ab cd?"
            // becomes "abcd".
            certid = Regex.Replace(Properties.Settings.Default.signwithcert.Replace(" ", "").Replace("?", ""), @"[^\u0000-\u007F]", string.Empty); 

            try
            {
                watchfolder = Properties.Settings.Default.watchfolder.TrimEnd('\\');
                // Writes and deletes a uniquely named file to prove the folder exists and is
                // writable. Any failure stops start with the folder named in the message.
                string filename = Guid.NewGuid() + ".txt";
                File.WriteAllText(watchfolder + @"\" + filename, filename);
                File.Delete(watchfolder + @"\" + filename);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to write to watchfolder! (" + watchfolder + ")" + Environment.NewLine + ex.Message);
            }

            try
            {
                fsw = new FileSystemWatcher(watchfolder, "*.rdp");

                // Only Created is handled, so files renamed within the folder are not processed.
                fsw.Created += new FileSystemEventHandler(RDPCreated);
                fsw.EnableRaisingEvents = true;
                Console.WriteLine("Okay - waiting for RDP files in " + watchfolder);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to start file system watcher!" + Environment.NewLine + ex.Message);
            }
        }

        private void RDPCreated(object sender, FileSystemEventArgs e)
        {
            // Names with this prefix are signrdp's output and are never examined again.
            if (e.Name.StartsWith("signed_"))
            {
                return;
            }

            Console.WriteLine("New file found");

            try
            {
                int allowedcounter = 0;
                int foundtargets = 0;
                using (StreamReader reader = FileWaitOpen(e.FullPath))
                {
                    string line;
                    do
                    {
                        // Lowercased so setting names and hosts compare without regard to case. A
                        // null at the end of the stream becomes an empty line.
                        line = (reader.ReadLine() ?? "").ToLower();
                        // Each line with one of the three host settings counts as one target. For
                        // example, a full address and a gateway that both match give foundtargets
                        // 2 and allowedcounter 2.
                        if (line.StartsWith("full address:s:") || line.StartsWith("gatewayhostname:s:") || line.StartsWith("alternate full address:s:"))
                        {
                            foundtargets++;
                            foreach (string regexp in Properties.Settings.Default.alloweddestinations)
                            {
                                // The host is the third colon-separated field. For example, "full
                                // address:s:host.example:3389" gives "host.example", so the port
                                // never reaches the pattern.
                                string[] parts = line.Split(':');
                                if (Regex.IsMatch(parts[2], regexp))
                                {
                                    allowedcounter++;
                                    // Stops at the first matching pattern, so a target is counted
                                    // once and allowedcounter never exceeds foundtargets.
                                    break;
                                }
                            }

                        }
                    } while (!reader.EndOfStream);
                }

                // Every target must match, and at least one must exist, so a file with no address
                // lines is deleted rather than signed.
                if (foundtargets == allowedcounter && foundtargets > 0)
                {
                    string signoutput = "";
                    if (signrdp(e.Name, out signoutput))
                    {
                        Console.WriteLine("Signed RDP file " + e.Name);
                    }
                    else
                    {
                        throw new Exception(signoutput);
                    }
                }
                else
                {
                    File.Delete(e.FullPath);
                    throw new Exception("File did not meet criteria!");
                }
            }
            catch (Exception ex)
            {
                // Rejections, rdpsign failures and read errors all end up as one event log entry
                // naming the file.
                log("Unable to sign file: " + e.FullPath + " // " + ex.Message);
            }

        }

        /// <summary>
        /// Runs rdpsign with the SHA1 thumbprint on the named file and judges success only by
        /// finding the configured confirmation text in its standard output; the exit code is not
        /// read. On success the file becomes signed_&lt;name&gt;, replacing any earlier copy, and
        /// otherwise the input is deleted. rdpsignout carries the tool output or the exception text
        /// for the caller's log.
        /// </summary>
        private bool signrdp(string name, out string rdpsignout)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = "rdpsign.exe";
                si.Arguments = "/sha1 " + certid + " \"" + watchfolder + @"\" + name + "\"";
                si.UseShellExecute = false;
                si.RedirectStandardOutput = true;
                using (Process p = Process.Start(si))
                using (StreamReader reader = p.StandardOutput)
                {
                    // Reading to the end also waits until rdpsign closes its output.
                    rdpsignout = reader.ReadToEnd();
                }

                if (rdpsignout.Contains(Properties.Settings.Default.confirmmessage))
                {
                    // File.Move throws if the target exists, so an earlier signed copy is removed
                    // first.
                    if (File.Exists(watchfolder + @"\signed_" + name))
                    {
                        File.Delete(watchfolder + @"\signed_" + name);
                    }
                    File.Move(watchfolder + @"\" + name, watchfolder + @"\signed_" + name);
                    return true;
                }
                else
                {
                    File.Delete(watchfolder + @"\" + name);
                    return false;
                }
            }
            catch (Exception ex)
            {
                rdpsignout = "Error: " + ex.Message;
                return false;
            }
        }

        protected override void OnStop()
        {
            // fsw is assigned only by start, so this relies on start having succeeded.
            fsw.EnableRaisingEvents = false;
        }

        private void log(string message)
        {
            try
            {
                string source = "RDP Auto Sign Service";
                string log = "Application";

                // Creating an event source needs administrator rights, which LocalSystem and the
                // interactive administrator check both provide.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, log);
                }

                // Event id 1 and type Information are used for every message, errors included.
                EventLog.WriteEntry(source, message, System.Diagnostics.EventLogEntryType.Information, 1);
                Console.WriteLine(message);
            }
            catch (Exception)
            {
                throw new Exception("Unable to write eventlog! " + message);
            }
        }

        /// <summary>
        /// Retries while the file is locked or still empty, sleeping wait ms after each
        /// IOException. With the defaults of 10 tries and 50 ms, it gives up after about half a
        /// second and returns null.
        /// </summary>
        private StreamReader FileWaitOpen(string path, int retries = 10, int wait = 50)
        {
            int counter = 0;
            while (counter < retries)
            {
                try
                {
                    // Mono reports the file as soon as it is made, before its writer has filled it; the last try reads it as it is
                    if (new FileInfo(path).Length == 0 && counter < retries - 1)
                    {
                        throw new IOException("File is still empty");
                    }
                    // OpenText throws IOException while another process holds the file without
                    // sharing, which sends control to the retry below.
                    return File.OpenText(path);
                }
                catch (System.IO.IOException)
                {
                    Thread.Sleep(wait);
                }
                counter++;
            }
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "rdpautosign";
        }
    }
}
