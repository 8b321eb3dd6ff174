// Stand-in for rdpsign.exe, Windows' own tool that signs .rdp files with a certificate of the
// machine's store: "rdpsign.exe /sha1 <thumbprint> <file>" signs the file in place, here with a
// signature computed from the file's lines and the thumbprint.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace rdpsign
{
    class program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || args[0].ToLower() != "/sha1")
            {
                Console.WriteLine("Error: usage is rdpsign.exe /sha1 <thumbprint> <file>");
                return 1;
            }
            if (!File.Exists(args[2]))
            {
                Console.WriteLine("Error: the file " + args[2] + " was not found.");
                return 1;
            }
            string[] lines = File.ReadAllLines(args[2]).Where(x => x.Length > 0 && !x.StartsWith("signscope:s:") && !x.StartsWith("signature:s:")).ToArray();
            byte[] signature = new HMACSHA256(Encoding.UTF8.GetBytes(args[1])).ComputeHash(Encoding.UTF8.GetBytes(string.Join("\r\n", lines)));
            File.WriteAllLines(args[2], lines.Concat(new[] { "signscope:s:" + string.Join(",", lines.Select(x => x.Split(':')[0])), "signature:s:" + Convert.ToBase64String(signature) }));
            Console.WriteLine("All rdp file(s) have been succesfully signed.");
            return 0;
        }
    }
}
