using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CaldeTra.Tests
{
    public class BaslangicTestleri
    {
        /// <summary>Job 1: the built exe stands alone, writes its loader and opens the chat.</summary>
        [Fact]
        public void Exe_YukleyiciyiYazarVeSohbetiAcar()
        {
            // The exe beside the tests has the stand-in's DLL next to it; the one the build made must not.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "CaldeTra.Tests"), "src"), "CaldeTra.exe");
            string veri = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var bilgi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true };
            bilgi.EnvironmentVariables["XDG_DATA_HOME"] = veri;
            var acildi = new ManualResetEventSlim();
            using (var surec = Process.Start(bilgi))
            {
                surec.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.EndsWith("Navigate " + Yapilandirma.SohbetAdresi)) acildi.Set(); };
                surec.BeginErrorReadLine();
                bool gitti = acildi.Wait(TimeSpan.FromSeconds(60));
                surec.Kill();
                surec.WaitForExit();
                Assert.True(gitti);
            }
            Assert.True(File.Exists(Path.Combine(veri, "CaldeTra", "yerel-" + Yapilandirma.Surum, "WebView2Loader.dll")));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(exe), "*.dll"));
            Directory.Delete(veri, true);
        }
    }
}
