using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneRen.Tests
{
    /// <summary>
    /// The machine as SolneRen sees it here: a WMI repository, a locale, ALU_Config.xml in the install directory (not
    /// the working directory), what the updater's installer leaves, and the update-server stand-in, reached through
    /// the proxy setting.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public const string Model = "TM-100";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "SolneRen.Tests." + Guid.NewGuid().ToString("N"));
        public readonly UpdateServer.UpdateServer Server;

        public Machine()
        {
            // Maps this machine's OS version (under Mono, the kernel's), word size and SKU 48 to the OS code T48.
            Version os = Environment.OSVersion.Version;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "ALU_Config.xml"), string.Format(
                "<ALU_Config><OSMapping_VistaHigher><OS MajorMinor=\"{0}.{1}\" Type=\"{2}\" SKU=\"48\">T48</OS></OSMapping_VistaHigher></ALU_Config>",
                os.Major, os.Minor, IntPtr.Size * 8));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Alririo\Live Updater").SetValue("InstalledPath", Folder);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Folder, "wmi-repository.xml"));

            string updaterDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alririo\\Alririo Updater");
            Directory.CreateDirectory(updaterDir);
            File.AppendAllText(Path.Combine(updaterDir, "_UpdaterService_CFG.ini"), "");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Alririo\SolneRen").SetValue("UAT", 1);

            Server = new UpdateServer.UpdateServer(Path.Combine(Folder, "server"), 0);
            Server.Start();
        }

        /// <summary>Back to the sample machine: English locale, OS SKU 48, the server reachable.</summary>
        public void Reset()
        {
            SetLocale("en_US.UTF-8");
            SetOperatingSystemSku("48");
            ProxyTo(Server.Port);
        }

        public static void SetLocale(string locale)
        {
            Environment.SetEnvironmentVariable("LC_ALL", locale);
        }

        public void SetOperatingSystemSku(string sku)
        {
            File.WriteAllText(Environment.GetEnvironmentVariable("WMI_REPOSITORY"),
                "<Repository><Win32_ComputerSystem Model=\"" + Model + "\" Manufacturer=\"Alririo\" />"
                + "<Win32_BIOS SMBIOSBIOSVersion=\"V1.07\" SerialNumber=\"NXTM1002024120001\" />"
                + "<Win32_OperatingSystem Caption=\"Microsoft Windows 10 Pro\" OperatingSystemSKU=\"" + sku + "\" />"
                + "<Win32_LogicalDisk DeviceID=\"C:\" FreeSpace=\"1073741824\" /></Repository>");
        }

        public static void ProxyTo(int port)
        {
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        /// <summary>A port on this machine that nothing listens on.</summary>
        public static int ClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Puts a ServerInfo file on the server, UTF-8 with a BOM, and returns its text without the BOM; with a text
        /// given, that text alone and no BOM.
        /// </summary>
        public string Publish(string culture, string model, string os, string text = null)
        {
            string xml = text ?? "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ServerInfo Model=\"" + model + "\" OS=\"" + os + "\" Culture=\"" + culture + "\" />";
            string file = Path.Combine(Folder, "server", "ServerInfo", culture, model, model + "_" + os + "_" + culture + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, xml, new UTF8Encoding(text == null));
            return xml;
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Machine")]
    public class MachineCollection : ICollectionFixture<Machine>
    {
    }
}
