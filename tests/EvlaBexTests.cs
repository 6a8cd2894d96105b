/*
 * Tests the EvlaBex uninstall launcher and the install and uninstall steps of Installer1. They
 * work on a fresh temporary tree and on the InstallDir value under HKCU\SOFTWARE\Calvarix\DMX512.
 * xUnit builds a new instance for each test, so every test starts with an "old" config in the
 * install directory and "new" files in the Installer directory. Dispose removes the registry value
 * and then the tree. The install step runs through Mono's installutil in a child process, while
 * the uninstall step is called in-process.
 */
using System;
using System.Collections;
using System.IO;
using EvlaBex;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    //EvlaBex：卸载启动器（msiexec 替身由 tests/run.sh 放在 /msiexec.exe）与 Installer1 的安装、卸载步骤
    public class EvlaBexTests : IDisposable
    {
        /// <summary>
        /// A random name for each instance keeps tests from sharing directories.
        /// </summary>
        private string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string installDir;
        private string installerDir;
        private string evlaBex = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvlaBex.exe");

        public EvlaBexTests()
        {
            installDir = Path.Combine(dir, "DMX512");
            installerDir = installDir + @"\Installer"; //Mono 下代码的 Windows 路径：InstallDir 旁名为 “DMX512\Installer” 的目录
            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(installerDir);
            File.WriteAllText(Path.Combine(installDir, "DMX512.exe.config"), "old");
            File.WriteAllText(Path.Combine(installerDir, "DMX512.exe.config"), "new");
            File.WriteAllText(Path.Combine(installerDir, "lang.txt"), "zh-CN");
        }

        public void Dispose()
        {
            // The registry value outlives the process, so it is cleared first. That keeps a later
            // test from inheriting it. With false, DeleteValue does not throw when the value is
            // already absent.
            SetInstallDir(null);
            Directory.Delete(dir, true);
        }

        private static void SetInstallDir(string value)
        {
            // CreateSubKey opens the key or creates it, so this works even when nothing has been
            // installed.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Calvarix\DMX512"))
            {
                if (value == null)
                {
                    key.DeleteValue("InstallDir", false);
                }
                else
                {
                    key.SetValue("InstallDir", value);
                }
            }
        }

        //Mono 自带的 installutil 执行安装步骤（从程序集目录以相对名运行：以 / 开头的参数会被当作选项）
        private static string InstallUtil()
        {
            // EvlaBex.exe is run by relative name from the assembly directory. Processes.Run fails
            // the test if installutil exits nonzero.
            return Processes.Run("mono", "/usr/lib/mono/4.5/installutil.exe EvlaBex.exe", AppDomain.CurrentDomain.BaseDirectory);
        }

        [Fact]
        public void MainStartsTheUninstall()
        {
            string output = Processes.Run("mono", evlaBex, dir);
            Assert.Contains("Uninstall DMX512...", output);
            Assert.Contains("/x {6F2DCA8B-5118-4D19-9D8C-041A01B9CC27}", output);
            Assert.Contains("/qr", output);
        }

        [Fact]
        public void InstallCopiesTheInstallerFiles()
        {
            SetInstallDir(installDir);
            InstallUtil();
            // The install replaced the old config with the Installer copy and added lang.txt
            // beside it.
            Assert.Equal("new", File.ReadAllText(Path.Combine(installDir, "DMX512.exe.config")));
            Assert.Equal("zh-CN", File.ReadAllText(Path.Combine(installDir, "lang.txt")));
        }

        [Fact]
        public void InstallWithoutInstallDirChangesNothing()
        {
            SetInstallDir(null);
            // Matching "xception" catches both "Exception" and "exception" in installutil's
            // output, since the exit code alone is already checked by Processes.Run.
            Assert.DoesNotContain("xception", InstallUtil());
            Assert.Equal("old", File.ReadAllText(Path.Combine(installDir, "DMX512.exe.config")));
            Assert.False(File.Exists(Path.Combine(installDir, "lang.txt")));
        }

        [Fact]
        public void UninstallDeletesInstallDir()
        {
            SetInstallDir(installDir);
            new Installer1().Uninstall(new Hashtable());
            Assert.False(Directory.Exists(installDir));
        }
    }
}
