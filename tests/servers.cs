/*
 * Test harnesses start the web site and the signing service as child processes through bash
 * scripts, each in its own temporary folder. The site copies the source tree, rewrites Web.config
 * from key/value settings, starts the server and polls until a request succeeds. The service
 * copies the built exe, points its config at a watch folder and waits for its ready line on
 * standard output. Dispose on either kills the process and then deletes its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace tests
{
    /// <summary>
    /// A copy of the site, served by 002_StatServer/start.sh on its own port with the given settings.
    /// </summary>
    public class site : IDisposable
    {
        /// <summary>
        /// The repository root, four levels above the test binaries' folder, for example
        /// tests/bin/Debug/net48.
        /// </summary>
        public static readonly string top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public string folder = temporaryfolder();
        public string url;
        private Process process;
        private XDocument config;

        public site(int port, params string[] settings)
        {
            // Copying "src/." puts the contents, hidden files included, straight into the folder
            // rather than into a nested src folder.
            Process.Start("cp", "-r " + top + "/002_StatServer/src/. " + folder).WaitForExit();
            // The copy must not start with the source tree's log data.
            File.Delete(folder + "/App_Data/log.sdf");
            config = XDocument.Load(folder + "/Web.config");
            // Pairs are read two at a time: ("rdpsigning", "true") sets value="true" on the add
            // element keyed rdpsigning. An odd count throws on settings[i + 1], and an unknown key
            // throws in entry.
            for (int i = 0; i < settings.Length; i += 2)
            {
                entry(settings[i]).SetAttributeValue("value", settings[i + 1]);
            }
            config.Save(folder + "/Web.config");
            process = start("002_StatServer/start.sh", port + " " + folder);
            url = "http://127.0.0.1:" + port + "/";
            // Up to 120 WebExceptions are absorbed at half-second intervals, about a minute. On
            // the 121st the filter is false and it propagates, as any other exception does at
            // once.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    get("hostload1.ashx?showusers=1&group=0");
                    break;
                }
                catch (WebException) when (tries < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private XElement entry(string key)
        {
            // First throws InvalidOperationException when no add element has this key.
            return config.Descendants("add").First(x => (string)x.Attribute("key") == key);
        }

        public string setting(string key)
        {
            return (string)entry(key).Attribute("value");
        }

        public string get(string path)
        {
            return new WebClient().DownloadString(url + path);
        }

        public static string temporaryfolder()
        {
            // A GUID-named folder under the system temp path; the full path is returned for use in
            // other paths.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public static Process start(string script, string arguments)
        {
            ProcessStartInfo si = new ProcessStartInfo("bash", top + "/" + script + " " + arguments);
            si.UseShellExecute = false;
            // Output is redirected so the service constructor can read the readiness line.
            si.RedirectStandardOutput = true;
            return Process.Start(si);
        }

        public static void stop(Process process)
        {
            // kill sends the default TERM signal; the wait then blocks until the bash process has
            // exited.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }

        public void Dispose()
        {
            stop(process);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// RDPAutoSign run by 001_RDPAutoSign/start.sh under mono-service, watching the given folder.
    /// </summary>
    public class service : IDisposable
    {
        private string folder = site.temporaryfolder();
        private Process process;

        public service(string watchfolder)
        {
            // The service must already be built into this Debug output folder.
            string build = site.top + "/001_RDPAutoSign/src/bin/Debug/net48/";
            File.Copy(build + "RDPAutoSign.exe", folder + "/RDPAutoSign.exe");
            XDocument config = XDocument.Load(build + "RDPAutoSign.exe.config");
            // The watch folder lives in a setting element's value child, matched by its name
            // attribute.
            config.Descendants("setting").First(x => (string)x.Attribute("name") == "watchfolder").Element("value").Value = watchfolder;
            config.Save(folder + "/RDPAutoSign.exe.config");
            process = site.start("001_RDPAutoSign/start.sh", folder);
            string line;
            // Reads until the ready line appears or output ends. If the process exits first,
            // ReadLine gives null and the constructor returns anyway.
            do
            {
                line = process.StandardOutput.ReadLine();
            } while (line != null && !line.StartsWith("Okay - waiting for RDP files"));
        }

        public void Dispose()
        {
            site.stop(process);
            Directory.Delete(folder, true);
        }
    }
}
