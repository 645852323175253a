// Stand-in for Unity's SystemInfo: the machine as .NET sees it, with no graphics device.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The real machine's processor, memory, system and name. Graphics answer as a player with no
    /// graphics device does: nothing is drawn, so there is no GPU, no compute and no copies.
    /// </summary>
    public static class SystemInfo
    {
        private const string Unknown = "n/a";

        private static string _processorType;
        private static string _deviceModel;
        private static string _operatingSystem;

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static string graphicsDeviceName => "Null Device";

        /// <summary>Graphics memory in megabytes: none.</summary>
        public static int graphicsMemorySize => 0;

        public static int maxTextureSize => 16384;

        public static bool supportsComputeShaders => false;

        public static bool supportsAsyncGPUReadback => false;

        public static bool graphicsUVStartsAtTop => false;

        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.None;

        /// <summary>The memory this process may use, in megabytes.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024L));

        public static int processorCount => Environment.ProcessorCount;

        public static string processorType => _processorType ??= FindProcessorType();

        /// <summary>The system and its version, then "64bit" where it is, as Unity writes it.</summary>
        public static string operatingSystem => _operatingSystem ??= RuntimeInformation.OSDescription.Trim()
            + (Environment.Is64BitOperatingSystem ? " 64bit" : string.Empty);

        /// <summary>The hardware's model and maker, as "Model (Maker)", where the system tells them.</summary>
        public static string deviceModel => _deviceModel ??= FindDeviceModel();

        /// <summary>The machine's name on the network.</summary>
        public static string deviceName => Environment.MachineName;

        private static string FindProcessorType()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string identifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
                if (!string.IsNullOrWhiteSpace(identifier))
                {
                    return identifier.Trim();
                }
            }
            else if (File.Exists("/proc/cpuinfo"))
            {
                try
                {
                    foreach (string line in File.ReadLines("/proc/cpuinfo"))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0 && line.Substring(0, colon).Trim() == "model name")
                        {
                            return line.Substring(colon + 1).Trim();
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
            return RuntimeInformation.ProcessArchitecture.ToString();
        }

        private static string FindDeviceModel()
        {
            string product = ReadLine("/sys/class/dmi/id/product_name");
            string vendor = ReadLine("/sys/class/dmi/id/sys_vendor");
            if (product == null)
            {
                return Unknown;
            }
            return vendor == null ? product : product + " (" + vendor + ")";
        }

        private static string ReadLine(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                string text = File.ReadAllText(path).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
