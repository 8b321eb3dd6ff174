/*
 * Builds a Remote Desktop connection file for each request and sends it as a download, and also
 * adds two string extensions for UTF-8 Base64 encoding and decoding. ProcessRequest reads app
 * settings and request values, and each helper it calls appends "name:type:value" lines to the
 * rdpoutput list in a fixed order: connection location, common settings, screen mode, performance,
 * device redirection, then username. Settings decide which choices the client may make, and
 * request values read through getvalue and getboolvalue pick among them. The finished list is
 * either written straight to the response, or saved to a signing directory, polled until a signed
 * copy appears, and that copy is sent instead.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using System.Web.Security;
using Utilities.Encryption;
using System.Web.SessionState;

namespace StatServer
{
    /// <summary>
    /// Both methods catch every exception and return an empty string, so a caller cannot tell a
    /// failed conversion from an empty input.
    /// </summary>
    public static class Extensions
    {
        // ============================================================
        // Encodes a string to be represented as a string.
        // ------------------------------------------------------------
        // bytearray = ByteArray representation of the original string
        // ------------------------------------------------------------
        public static string toBase64(this String s)
        {
            try
            {
                // A null string makes GetBytes throw, which the catch turns into an empty string;
                // for example "ab" gives the bytes 0x61 0x62, which encode to "YWI=".
                byte[] bytearray = System.Text.Encoding.UTF8.GetBytes(s);
                return Convert.ToBase64String(bytearray);
            }
            catch
            {
                return "";
            }
        }
        // ============================================================
        // Decodes a string from base64 back to its 8-bit representation.
        // ------------------------------------------------------------
        // b = String encoded in base64 to be decoded back
        // bytarray = The base64 decoded into its bytearray form
        // ------------------------------------------------------------
        public static string fromBase64(this String b)
        {
            try
            {
                // Input that is not valid Base64, such as a length that is not a multiple of four,
                // throws FormatException and yields an empty string; decoded bytes that are not
                // valid UTF-8 are not rejected but come back as replacement characters.
                byte[] bytarray = Convert.FromBase64String(b);
                return System.Text.Encoding.UTF8.GetString(bytarray);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// IsReusable returns false, so every request gets a new instance and rdpoutput starts empty; a
    /// reused instance would carry lines over from the previous request.
    /// </summary>
    public class generaterdp1 : IHttpHandler
    {
        /// <summary>
        /// Lines of the RDP file in output order; every helper only appends, so calling a helper
        /// twice writes its settings twice.
        /// </summary>
        private List<string> rdpoutput = new List<string>();
        public void ProcessRequest(HttpContext context)
        {
            // The configured redirection mode is used unless skipping is allowed and the request
            // did not send loadbalance=true; for example allowskiploadbalance "true" with no
            // loadbalance value falls through to the else branch and a direct address.
            if (getsetting("allowskiploadbalance").ToLower() == "false" || (getsetting("allowskiploadbalance").ToLower() != "false" && getboolvalue("loadbalance")))
            {
                // The setting is lower-cased before matching, so "Gateway" also works; any unknown
                // name falls back to direct.
                switch (getsetting("redirectionmode").ToLower())
                {
                    case "direct":
                        connectionlocation(redirectionmode.direct);
                        break;
                    case "gateway":
                        connectionlocation(redirectionmode.gatewayredirection);
                        break;
                    case "farm":
                        connectionlocation(redirectionmode.farmredirection);
                        break;
                    case "balance":
                        connectionlocation(redirectionmode.loadbalance);
                        break;
                    default:
                        connectionlocation(redirectionmode.direct);
                        break;
                }
            }
            else
            {
                connectionlocation(redirectionmode.direct);
            }


            // Common settings are appended after the address lines, so the address lines always
            // open the file.
            basicsettings();

            // When selection is not allowed, no screen-mode lines are written at all; when it is,
            // the request value is matched case-sensitively and anything unmatched, including a
            // missing value, means fullscreenall.
            if (getsetting("allowimmersiveselection").ToLower() == "true")
            {
                switch (getvalue("immersive"))
                {
                    case "fullscreenall":
                        immersive(immersivemode.fullscreenall);
                        break;
                    case "fullscreenprimary":
                        immersive(immersivemode.fullscreenprimary);
                        break;
                    case "fullhdwindow":
                        immersive(immersivemode.fullhdwindow);
                        break;
                    case "halfhdwindow":
                        immersive(immersivemode.halfhdwindow);
                        break;
                    case "window":
                        immersive(immersivemode.window);
                        break;
                    case "tiny":
                        immersive(immersivemode.tiny);
                        break;
                    default:
                        immersive(immersivemode.fullscreenall);
                        break;
                }
            }

            // Works like the screen-mode choice: no performance lines unless allowed, and an
            // unmatched or missing value means high.
            if (getsetting("allowperformanceselection").ToLower() == "true")
            {
                switch (getvalue("performance"))
                {
                    case "high":
                        performance(perfmode.high);
                        break;
                    case "medium":
                        performance(perfmode.medium);
                        break;
                    case "low":
                        performance(perfmode.low);
                        break;
                    default:
                        performance(perfmode.high);
                        break;
                }
            }

            //Redirect Drives
            bool redirectdrives = false;
            // Any setting other than "false" lets the request decide; the request flag still
            // counts as false when it is missing or cannot be parsed.
            if (getsetting("allowdriveredirection").ToLower() != "false")
            {
                redirectdrives = getboolvalue("redirectdrives");
            }

            //Copy Paste Between Local & Remote
            bool copypaste = false;
            if (getsetting("allowcopypaste").ToLower() != "false")
            {
                copypaste = getboolvalue("copypaste");

            }

            //Connect Printers
            bool connectprinters = false;
            if (getsetting("allowconnectprinters").ToLower() != "false")
            {
                connectprinters = getboolvalue("connectprinters");
            }

            // All three device lines are written every time, set to off when the feature is not
            // allowed.
            redirectdevices(redirectdrives, copypaste, connectprinters);

            //routeUsername
            if (getsetting("allowusername").ToLower() == "true")
            {
                // The username line is added only when the setting is exactly "true" after
                // lower-casing; the request value may be empty.
                addusername(getvalue("username"));
            }

            if (getsetting("rdpsigning").ToLower() == "true")
            {
                try
                {
                    // A new GUID per request keeps simultaneous requests from overwriting each
                    // other's files in the shared directory.
                    var filename = Guid.NewGuid() + ".rdp";
                    // Trimming and then appending one backslash makes the setting work with or
                    // without a trailing separator.
                    var rdpsigningpath = getsetting("rdpsigningdirectory").TrimEnd('\\') + "\\";

                    //delete any files older than 10 minutes in the directory
                    var fileEntries = Directory.GetFiles(rdpsigningpath);
                    // Every file in the directory, signed or unsigned and from any request, is
                    // deleted once its creation time is more than 10 minutes old; this cleanup
                    // runs only on the signing path.
                    foreach (string fileName in fileEntries)
                    {
                        FileInfo fi = new FileInfo(fileName);
                        if (fi.CreationTime < DateTime.Now.AddMinutes(-10))
                        {
                            fi.Delete();
                        }
                    }
                    // The unsigned file holds one list item per line in UTF-8.
                    File.WriteAllLines(rdpsigningpath + filename, rdpoutput, System.Text.Encoding.UTF8);
                    //check if file exists every 50ms for X (XX) seconds, and unsigned file doesnt 
                    int loopcounter = 0;
                    // The delay setting is in seconds; for example 5 gives a limit of 5000 ms.
                    int maxtimeout = int.Parse(getsetting("rdpsigningdelay")) * 1000;
                    do
                    {
                        // Both conditions must hold: the unsigned file is gone and the "signed_"
                        // copy exists, so a signed copy sitting beside its unsigned original keeps
                        // the loop waiting.
                        if (!File.Exists(rdpsigningpath + filename) && File.Exists(rdpsigningpath + "signed_" + filename))
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(50);
                            // Only sleep time is counted, not the time spent checking files, so
                            // the real wait can run somewhat past the limit.
                            loopcounter += 50;
                        }
                    } while (loopcounter <= maxtimeout);
                    // With a 5000 ms limit, a failed check at 5000 sleeps once more and leaves
                    // loopcounter at 5050, which exceeds the limit; a match on the first check
                    // leaves it at 0.
                    if (loopcounter > maxtimeout && loopcounter != 0)
                    {
                        throw new Exception("RDP Signing Timed Out");
                    }

                    // Only the signed copy is sent to the client.
                    deliverphysicalrdpfile(rdpsigningpath + "signed_" + filename);
                }
                catch (Exception er)
                {
                    // Any failure, including the timeout, clears the response and sends just the
                    // exception message as the body, without the download headers.
                    context.Response.Clear();
                    context.Response.Write(er.Message);
                }
            }
            else
            {
                //no signing, deliver rdp file through memory
                delivermemoryrdpfile();
            }
        }

        public void delivermemoryrdpfile()
        {
            // Clear drops anything buffered earlier, so the body holds only the file.
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.ContentType = "application/octet-stream";
            // Every request gets the same download file name, whatever the settings.
            HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment; filename=RLE.rdp");
            foreach (var line in rdpoutput)
            {
                // Each line ends with the server's Environment.NewLine.
                HttpContext.Current.Response.Write(line + Environment.NewLine);
            }

            // End stops the response, so nothing else is appended after the file.
            HttpContext.Current.Response.End();
        }
        public void deliverphysicalrdpfile(string path)
        {
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.ContentType = "application/octet-stream";
            HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment; filename=RLE.rdp");
            // Passing false streams the file without reading it into memory first; the file stays
            // in the directory until the age-based cleanup of a later signing request removes it.
            HttpContext.Current.Response.WriteFile(path, false);
        }

        /// <summary>
        /// Direct writes only the full address; farm adds the internal address as the alternate
        /// with "use redirection server name" 0 plus gateway lines; balance points the address and
        /// workspace id at the broker with the flag set to 1.
        /// </summary>
        public void connectionlocation(redirectionmode mode = redirectionmode.direct)
        {
            switch (mode)
            {
                case redirectionmode.direct:
                    rdpoutput.Add("full address:s:" + getsetting("full address"));
                    break;
                case redirectionmode.gatewayredirection:
                    // Gateway mode writes no full address line of its own; the gateway host line
                    // from usegateway is the only address in the file.
                    usegateway();
                    break;
                case redirectionmode.farmredirection:
                    rdpoutput.Add("full address:s:" + getsetting("full address"));
                    rdpoutput.Add("alternate full address:s:" + getsetting("internal address"));
                    rdpoutput.Add("use redirection server name:i:0");
                    usegateway();
                    break;
                case redirectionmode.loadbalance:
                    rdpoutput.Add("full address:s:" + getsetting("broker"));
                    rdpoutput.Add("workspace id:s:" + getsetting("broker"));
                    rdpoutput.Add("use redirection server name:i:1");
                    // The collection setting is appended to the fixed prefix; a collection named
                    // Sales makes the line end in "Plugin.1.Sales".
                    rdpoutput.Add("loadbalanceinfo:s:tsv://MS Terminal Services Plugin.1." + getsetting("collection"));
                    usegateway();
                    break;
                default: 
                    break;
            }

        }

        public void usegateway()
        {
            // The gateway host reuses the same "full address" setting as the direct address, so
            // one value serves both roles.
            rdpoutput.Add("gatewayhostname:s:" + getsetting("full address"));
            rdpoutput.Add("gatewayusagemethod:i:2");
            rdpoutput.Add("gatewaycredentialssource:i:4");
            rdpoutput.Add("gatewayprofileusagemethod:i:1");
        }

        public void basicsettings()
        {
            // These lines are the same for every request and read no setting or request value.
            rdpoutput.Add("shell working directory:s:");
            rdpoutput.Add("authentication level:i:0");
            rdpoutput.Add("autoreconnection enabled:i:1");
            rdpoutput.Add("displayconnectionbar:i:1");
            rdpoutput.Add("promptcredentialonce:i:1");
            rdpoutput.Add("prompt for credentials:i:1");
            rdpoutput.Add("compression:i:1");

            rdpoutput.Add("negotiate security layer:i:1");

            rdpoutput.Add("keyboardhook:i:2");

            rdpoutput.Add("bitmapcachepersistenable:i:1");
            rdpoutput.Add("alternate shell:s:");
            rdpoutput.Add("remoteapplicationmode:i:0");
        }

        /// <summary>
        /// The default branch writes nothing; ProcessRequest only passes listed values.
        /// </summary>
        public void immersive(immersivemode mode = immersivemode.fullscreenall)
        {
            switch (mode)
            {
                case immersivemode.fullscreenall:
                    // Only this mode adds multimon; fullscreenprimary writes the same screen mode
                    // id without it.
                    rdpoutput.Add("use multimon:i:1");
                    rdpoutput.Add("screen mode id:i:2");
                    break;
                case immersivemode.fullscreenprimary:
                    rdpoutput.Add("screen mode id:i:2");
                    break;
                case immersivemode.fullhdwindow:
                    // Window modes fix the desktop size with screen mode id 1; for example
                    // halfhdwindow gives 1280 by 720.
                    rdpoutput.Add("desktopwidth:i:1920");
                    rdpoutput.Add("desktopheight:i:1080");
                    rdpoutput.Add("screen mode id:i:1");
                    break;
                case immersivemode.halfhdwindow:
                    rdpoutput.Add("desktopwidth:i:1280");
                    rdpoutput.Add("desktopheight:i:720");
                    rdpoutput.Add("screen mode id:i:1");
                    break;
                case immersivemode.window:
                    rdpoutput.Add("desktopwidth:i:1024");
                    rdpoutput.Add("desktopheight:i:768");
                    rdpoutput.Add("screen mode id:i:1");
                    break;
                case immersivemode.tiny:
                    rdpoutput.Add("desktopwidth:i:800");
                    rdpoutput.Add("desktopheight:i:600");
                    rdpoutput.Add("screen mode id:i:1");
                    break;
                default:
                    break;
            }
        }

        public void performance(perfmode mode = perfmode.high)
        {
            // High keeps visual effects on at 24-bit colour; medium turns off desktop composition
            // and cursor settings at 16-bit; low uses connection type 3 and turns all effects off
            // at 16-bit.
            switch (mode)
            {
                case perfmode.high:
                    rdpoutput.Add("connection type:i:5");
                    rdpoutput.Add("allow desktop composition:i:1");
                    rdpoutput.Add("allow font smoothing:i:1");
                    rdpoutput.Add("audiocapturemode:i:0");
                    rdpoutput.Add("audiomode:i:0");
                    rdpoutput.Add("disable full window drag:i:0");
                    rdpoutput.Add("disable menu anims:i:0");
                    rdpoutput.Add("disable themes:i:0");
                    rdpoutput.Add("disable wallpaper:i:0");
                    rdpoutput.Add("disable cursor setting:i:0");
                    rdpoutput.Add("session bpp:i:24");
                    break;
                case perfmode.medium:
                    rdpoutput.Add("connection type:i:5");
                    rdpoutput.Add("allow desktop composition:i:0");
                    rdpoutput.Add("allow font smoothing:i:1");
                    rdpoutput.Add("audiocapturemode:i:0");
                    rdpoutput.Add("audiomode:i:0");
                    rdpoutput.Add("disable full window drag:i:0");
                    rdpoutput.Add("disable menu anims:i:0");
                    rdpoutput.Add("disable themes:i:0");
                    rdpoutput.Add("disable wallpaper:i:0");
                    rdpoutput.Add("disable cursor setting:i:1");
                    rdpoutput.Add("session bpp:i:16");
                    break;
                case perfmode.low:
                    rdpoutput.Add("connection type:i:3");
                    rdpoutput.Add("allow desktop composition:i:0");
                    rdpoutput.Add("allow font smoothing:i:0");
                    rdpoutput.Add("audiocapturemode:i:0");
                    rdpoutput.Add("audiomode:i:0");
                    rdpoutput.Add("disable full window drag:i:1");
                    rdpoutput.Add("disable menu anims:i:1");
                    rdpoutput.Add("disable themes:i:1");
                    rdpoutput.Add("disable wallpaper:i:1");
                    rdpoutput.Add("disable cursor setting:i:1");
                    rdpoutput.Add("session bpp:i:16");
                    break;
                default:
                    break;
            }
        }

        public void redirectdevices(bool redirectdrives = false, bool copypaste = false, bool connectprinters = false)
        {
            // An asterisk redirects all drives and an empty value redirects none.
            rdpoutput.Add(redirectdrives ? "drivestoredirect:s:*" : "drivestoredirect:s:");
            rdpoutput.Add(copypaste ? "redirectclipboard:i:1" : "redirectclipboard:i:0");
            rdpoutput.Add(connectprinters ? "redirectprinters:i:1" : "redirectprinters:i:0");

            //mandatory euro pos stuff, theis is just for older operating systems really
            rdpoutput.Add("redirectcomports:i:0");
            // COM ports, smart cards and point-of-service devices are always off, whatever
            // settings or request values say.
            rdpoutput.Add("redirectsmartcards:i:0");
            rdpoutput.Add("redirectposdevices:i:0");
        }

        public void addusername(string value)
        {
            // The domain prefix is always written, so an empty value still yields "username:s:"
            // followed by the domain and a backslash.
            string username = "username:s:" + getsetting("domain") + "\\";
            if (value.Length > 0)
            {
                username += value.Replace("\r", "").Replace("\n", "").Replace(getsetting("domain") + "\\", "").Replace("@" + getsetting("domain"), "");
            }
            rdpoutput.Add(username);
        }

        public string getsetting(string setting)
        {
            // Returns null for a key missing from appSettings, so every setting the caller
            // lower-cases must be present.
            return ConfigurationManager.AppSettings[setting];
        }

        public string getvalue(string value)
        {
            try
            {
                // The request indexer looks through query string, form, cookies and server
                // variables; a missing name or any exception gives an empty string.
                if (HttpContext.Current.Request[value] != null)
                {
                    return HttpContext.Current.Request[value];
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        public bool getboolvalue(string value)
        {
            try
            {
                if (HttpContext.Current.Request[value] != null)
                {
                    // bool.Parse accepts only "true" or "false" in any letter case; anything else
                    // such as "1" throws and the catch returns false.
                    return bool.Parse(HttpContext.Current.Request[value]);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

}
