using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace GARRODEX.Tests
{
    /// <summary>
    /// The test PKI of pki/: a CA and its CRL trusted by Mono for the current user, Bob's certificate with its key
    /// in the CurrentUser store "My", as certmgr puts them there. Alice, Carol (no digital signature) and Dave (untrusted) stay in files.
    /// </summary>
    public static class Pki
    {
        public const string Password = "test";
        private static bool installed;

        public static string File(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pki", name);

        public static X509Certificate2 Cert(string name) => new X509Certificate2(File(name + ".cer"));

        public static void Install()
        {
            lock (typeof(Pki))
            {
                if (installed) return;
                Run("cert-sync", "--user \"" + File("ca.pem") + "\"");
                Run("certmgr", "-add -crl CA \"" + File("ca.crl") + "\"");
                Run("certmgr", "-importKey -c -p " + Password + " My \"" + File("bob.pfx") + "\"");
                Run("certmgr", "-add -c My \"" + File("bob.cer") + "\"");
                installed = true;
            }
        }

        private static void Run(string file, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine("y");
                p.StandardInput.Close();
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
        }
    }
}
