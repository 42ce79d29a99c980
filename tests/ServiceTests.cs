/*
 * Checks that eNetPlugin.Ready follows the life of eNetService.exe. The test deletes ProcessId
 * under the service's key and asserts Ready is false. It then starts the executable from the
 * install path and waits for a ReadyStatus update that makes Ready true. Finally it writes a line
 * to the service's input, waits for it to exit, and expects a second update that makes Ready
 * false.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Alririo.Empowering.Framework.Interface;
using Xunit;

namespace eNet.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ReadyFollowsTheService()
        {
            Ui.DeleteMachineValue(@"SYSTEM\CurrentControlSet\Services\eNetService", "ProcessId");
            Ui.Run(() =>
            {
                eNetPlugin plugin = new eNetPlugin();
                List<bool> flips = new List<bool>();
                plugin.OnUpdateApp += (sender, e) =>
                {
                    // Only ReadyStatus updates are recorded, each with Ready's value at that
                    // moment.
                    if (e.UpdateObjects.Contains(Component.ReadyStatus)) flips.Add(plugin.Ready);
                };
                Assert.False(plugin.Ready);

                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(new MultiLanguage.CMultiLang().getInstallPath(), "eNetService.exe"))
                {
                    // Redirecting standard input needs UseShellExecute off, and the input is what
                    // the test writes to so the service exits.
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (Process service = Process.Start(start))
                {
                    Assert.True(Ui.Pump(() => flips.Count == 1, 10000));
                    Assert.True(plugin.Ready);
                    service.StandardInput.WriteLine();
                    service.WaitForExit();
                }
                // While ready the plug-in polls every 60 s.
                Assert.True(Ui.Pump(() => flips.Count == 2, 65000));
                // There must be exactly one true and then one false, with no repeated updates.
                Assert.Equal(new[] { true, false }, flips);
            });
        }
    }
}
