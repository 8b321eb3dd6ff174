/*
 * Runs the RDP signing watcher either as a Windows service or from a console, where it can also
 * install or uninstall that service. When the Service Control Manager starts the process, the
 * service class is handed to ServiceBase.Run. From a console, the arguments are joined and matched
 * against install and uninstall switches. With no recognised switch, an administrator is prompted
 * for a key, and anyone else gets an error. Install and uninstall both pass this executable's path
 * to ManagedInstallerClass, which runs the assembly's ProjectInstaller, while interactive mode
 * calls the service's start method directly.
 */
using System;
using System.Reflection;
using System.Configuration.Install;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Principal;
using System.ServiceProcess;

namespace RDPAutoSign
{
    class Program
    {
        /// <summary>
        /// Location of the running assembly, so the installer registers or removes this same
        /// executable.
        /// </summary>
        private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;

        static void Main(string[] args)
        {
            // Environment.UserInteractive is false when the Service Control Manager launches the
            // process, which selects the ServiceBase.Run branch below.
            if (Environment.UserInteractive)
            {
                // String.Concat joins all arguments with no separator, so only a single switch
                // matches. For example, "-i -u" becomes "-i-u" and no arguments gives an empty
                // string, and both fall to the default prompt.
                switch (String.Concat(args))
                {
                    case "--install":
                    case "/install":
                    case "-i":
                    case "/i":
                        install();
                        break;

                    case "--uninstall":
                    case "-u":
                    case "/uninstall":
                    case "/u":
                        uninstall();
                        break;

                    default:
                        try
                        {
                            Console.WriteLine("IMPORTANT: Before installing or running, please make sure you have set required options in .config file!");
                            Console.WriteLine("");
                            Console.WriteLine("Command line arguments available: --install, --uninstall");
                            Console.WriteLine("");
                            Console.WriteLine("");
                            Console.WriteLine("RDP Auto Sign started interactively.");
                            Console.WriteLine("");

                            WindowsIdentity identity = WindowsIdentity.GetCurrent();
                            WindowsPrincipal principal = new WindowsPrincipal(identity);

                            // Installing, uninstalling and creating the event log source all need
                            // administrator rights, so a run without them ends in the catch below.
                            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                            {
                                Console.WriteLine("Press 'i' to install the service, 'u' to uninstall the service or ENTER to continue. Any other key to quit.");


                                // Waits up to 30 seconds. On timeout the helper returns an Escape
                                // key, which falls through to quitting.
                                ConsoleKeyInfo c = ReadKeyWithTimeOut(30000);
                                Console.WriteLine("");
                                switch (c.Key)
                                {
                                    case ConsoleKey.Enter:
                                        startinterative();
                                        break;

                                    case ConsoleKey.I:
                                        install();
                                        break;

                                    case ConsoleKey.U:
                                        uninstall();
                                        break;

                                    case ConsoleKey.Escape:
                                        break;

                                    default:
                                        break;

                                }
                            }
                            else
                            {
                                // Thrown so the shared catch prints the message and waits for a
                                // key before the console closes.
                                throw new Exception("Program not started as administrator - cannot continue!");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Also reports exceptions from start, such as an unwritable watch
                            // folder, so they are seen before the console closes.
                            Console.WriteLine(ex.Message);
                            Console.WriteLine("Press any key to quit.");
                            Console.ReadKey();
                        }
                        break;

                }
            }
            else
            {

                // Running as service
                ServiceBase.Run(new ServiceBase[] { new rdpautosign() });

            }
        }

        /// <summary>
        /// Runs the watcher without the service host. start registers a FileSystemWatcher whose
        /// events arrive on pool threads, and waiting on the process's own exit blocks this thread
        /// until the process is killed, so events keep being handled.
        /// </summary>
        private static void startinterative()
        {
            rdpautosign ras = new rdpautosign();
            ras.start();

            Process.GetCurrentProcess().WaitForExit();
        }


        private static void uninstall()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Service uninstallation        
                ManagedInstallerClass.InstallHelper(new string[] { "/u", _exePath });
            }
            else
            {
                Console.WriteLine("Can't uninstall - not started as administrator!");
                return;
            }

            Console.WriteLine("Service removed!");

            if (Environment.UserInteractive)
            {
                // Pauses so the result stays readable before a console window started for this run
                // closes.
                System.Threading.Thread.Sleep(5000);
            }
        }

        private static void install()
        {

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Service installation request
                ManagedInstallerClass.InstallHelper(new string[] { _exePath });
            }
            else
            {
                Console.WriteLine("Can't install - not started as administrator!");
                return;
            }

            Console.WriteLine("Service installed and started!");

            if (Environment.UserInteractive)
            {
                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Polls Console.KeyAvailable every 100 ms instead of blocking in ReadKey, so the wait can
        /// end. For example, 30000 ms allows about 300 polls, and a timeout returns an Escape key
        /// that callers treat as quit.
        /// </summary>
        public static ConsoleKeyInfo ReadKeyWithTimeOut(int timeOutMS)
        {
            DateTime dtEnd = DateTime.Now.AddMilliseconds(timeOutMS);
            while (DateTime.Now < dtEnd)
            {
                if (Console.KeyAvailable)
                {
                    return Console.ReadKey();
                }
                Thread.Sleep(100);
            }

            return new ConsoleKeyInfo(' ', ConsoleKey.Escape, false, false, false);
        }
    }
}
