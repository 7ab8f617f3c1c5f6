/*
 * Runs VistaSecurity against the real process and user. RestartElevated must start a script that
 * exists and throw for one that is missing, and IsAdmin must be true only for root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SolneRen.Tests
{
    public class VistaSecurityTests
    {
        [Fact]
        public void RestartElevated_StartsTheProgram_AndThrowsForOneThatIsMissing()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "start.sh");
            string started = Path.Combine(folder, "started");
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + started + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();

            VistaSecurity.RestartElevated(script);
            // The script runs in a separate process and may create the marker file after the call
            // returns, so this polls up to 100 times at 100 ms, about ten seconds.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(started));
            Assert.ThrowsAny<Exception>(() => VistaSecurity.RestartElevated(Path.Combine(folder, "missing.sh")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void IsAdminAndIsGuest_AgreeWithTheUserThatRunsTheTests()
        {
            Assert.Equal(Environment.UserName == "root", VistaSecurity.IsAdmin());
            Assert.False(VistaSecurity.IsGuest());
        }
    }
}
