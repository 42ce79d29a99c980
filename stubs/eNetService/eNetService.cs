// Stand-in for the eNet Windows service: while it runs, its key under HKLM
// SYSTEM\CurrentControlSet\Services holds DisplayName "eNet Service" and its ProcessId, which is the
// service manager stand-in's sign that it runs. It stops on Enter, at the end of its input, or on Ctrl+C.
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace eNetService
{
    public static class Program
    {
        private const string REG_SERVICE_PATH = @"SYSTEM\CurrentControlSet\Services\eNetService";

        public static void Main()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REG_SERVICE_PATH))
            {
                key.SetValue("DisplayName", "eNet Service");
                key.SetValue("ProcessId", Process.GetCurrentProcess().Id, RegistryValueKind.DWord);
            }
            Console.CancelKeyPress += delegate { stop(); };
            Console.WriteLine("eNet Service is running; press Enter to stop it.");
            Console.ReadLine();
            stop();
        }

        private static void stop()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_SERVICE_PATH, true))
            {
                key.DeleteValue("ProcessId", false);
            }
            Console.WriteLine("eNet Service stopped.");
        }
    }
}
