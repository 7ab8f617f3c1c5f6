using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using SolneRen;

namespace SolneRenExample
{
    /// <summary>
    /// Runs each of SolneRen's jobs once on this machine and prints its result with its error text.
    /// run.sh beside it starts the update-server stand-in and sets what the machine would have.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Install();
            RunJobs();
        }

        /// <summary>
        /// What the updater's installer leaves on a test machine: the service configuration file (Mono can't set
        /// the ACL that SolneRen gives a new one), the install directory (here, with ALU_Config.xml) and the UAT
        /// switch that selects the test servers.
        /// </summary>
        private static void Install()
        {
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alririo\\Alririo Updater");
            Directory.CreateDirectory(baseDir);
            string ini = Path.Combine(baseDir, "_UpdaterService_CFG.ini");
            if (!File.Exists(ini))
            {
                File.WriteAllText(ini, ";ALU Service configuration file\r\n");
            }
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Alririo\Live Updater").SetValue("InstalledPath", AppDomain.CurrentDomain.BaseDirectory);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Alririo\SolneRen").SetValue("UAT", 1);
        }

        private static void RunJobs()
        {
            string error;
            Console.WriteLine("GetGDUrl: " + AlririoHTTP.GetGDUrl());

            string xml = AlririoHTTP.GetXmlData(out error);
            Console.WriteLine("GetXmlData (error \"" + error + "\"):\n" + xml);

            xml = AlririoHTTP.GetXmlDataByModelSkuLang("AX515-52", "W10H64", "DE", out error);
            Console.WriteLine("GetXmlDataByModelSkuLang AX515-52 W10H64 DE (error \"" + error + "\"):\n" + xml);

            byte[] machineInfo = Encoding.ASCII.GetBytes("Machine=" + Environment.MachineName + "\r\n");
            int result = AlririoHTTP.PostData("http://update-server.test/MachineInfo/" + Environment.MachineName + ".txt", machineInfo, out error);
            Console.WriteLine("PostData: " + result + " (error \"" + error + "\")");

            Console.WriteLine("VistaSecurity.IsAdmin: " + VistaSecurity.IsAdmin());
        }
    }
}
