/*
 * Starts the Windows Installer uninstall of a product and provides the custom installer actions
 * that run during setup. After install, Installer1 reads an install directory from the current
 * user's registry and copies every file from its Installer subfolder up into that directory,
 * overwriting existing copies. On uninstall it reads the same path and deletes the whole directory
 * tree. The file-handling steps read the static path field, so the registry lookup must run first
 * in each flow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;
using System.IO;

namespace EvlaBex
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Uninstall DMX512...");

            string sPath_Win = Environment.SystemDirectory;

     // The /x switch uninstalls the product with the given product code, and /qr uses reduced UI.
     // Main starts msiexec and returns without waiting for it to finish.
     Process.Start(sPath_Win + @"\msiexec.exe", "/x {6F2DCA8B-5118-4D19-9D8C-041A01B9CC27} /qr");
        }
    }

    [RunInstaller(true)]
    public class Installer1 : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        public Installer1()
        {
        }
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            GetRegeditPath();
       
            MoveFile();
        }
        static void GetRegeditPath()
        {
            string[] names = { "SOFTWARE", "Calvarix","DMX512","InstallDir" };

            // The lookup is split into an existence check and a read because GetRegistData throws
            // when any key or the value is missing. If the check fails, DMX512Path keeps its
            // previous value.
            if (!IsRegeditExit(names))
            { }
            else
            {
     
                DMX512Path = GetRegistData(names);
            }
        }
        /// <summary>
        /// Shared by MoveFile and DeleteFile, and set only by GetRegeditPath.
        /// </summary>
        private static string DMX512Path = "";
        public static void MoveFile()
        {
            try
            {
                string[] fileArray = Directory.GetFiles(DMX512Path + @"\Installer");
                for (int i = 0; i < fileArray.Length; i++)
                {
                    // Strips the folder prefix and keeps the leading backslash, so
                    // "C:\App\Installer\a.dll" becomes "\a.dll" and is copied to "C:\App\a.dll".
                    string fileName = fileArray[i].Replace(DMX512Path + @"\Installer", "");
                    // File.Copy without overwrite throws if the target exists, so the old copy is
                    // deleted first. Any exception ends the loop silently, leaving later files
                    // uncopied.
                    if (File.Exists(DMX512Path + fileName))
                    {
                        File.Delete(DMX512Path + fileName);
                    }
                    File.Copy(DMX512Path + @"\Installer" + fileName, DMX512Path + fileName);
                }
            }
            catch
            {
            }
        }
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            GetRegeditPath();
         
            DeleteFile();
        }
        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
        }
        public static void DeleteFile()
        {
            try
            {
                DeleteDirectory(DMX512Path);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Deletes each subdirectory recursively, then deletes the directory and its remaining
        /// files. A missing directory is a no-op.
        /// </summary>
        private static void DeleteDirectory(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                DirectoryInfo[] childs = dir.GetDirectories();
                foreach (DirectoryInfo child in childs)
                {
                    child.Delete(true);
                }
                dir.Delete(true);
            }
        }
        public static bool IsRegeditExit(string[] names)
        {
            bool isExit = false;
            try
            {
                RegistryKey currentUserKey = Registry.CurrentUser;

                // A missing key makes OpenSubKey return null, so the next call throws and the
                // catch turns that into false.
                RegistryKey softwareKey = currentUserKey.OpenSubKey(names[0], true);
                RegistryKey companyKey = softwareKey.OpenSubKey(names[1], true);

                RegistryKey productKey = companyKey.OpenSubKey(names[2], true);

                string[] valueNames = productKey.GetValueNames();
                foreach (string valueName in valueNames)
                {
                    // Exact, case-sensitive match on the value name.
                    if (valueName == names[3])
                    {
                        isExit = true;
                        return isExit;
                    }
                }
            }
            catch { }

            return isExit;
        }
        public static string GetRegistData(string[] names)
        {
            RegistryKey currentUserKey = Registry.CurrentUser;

            RegistryKey softwareKey = currentUserKey.OpenSubKey(names[0], true);
            RegistryKey companyKey = softwareKey.OpenSubKey(names[1], true);

            RegistryKey productKey = companyKey.OpenSubKey(names[2], true);
            // Throws if the value is absent, since GetValue returns null there. Callers check
            // IsRegeditExit first.
            return productKey.GetValue(names[3]).ToString();
        }
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
