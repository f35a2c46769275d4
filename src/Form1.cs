/*
 * Command-line helper that resets or repairs parts of a Windows media center setup and then
 * restarts its shell. Main reads only the first argument and runs the matching static action. Each
 * action force-kills ehshell.exe and ehtray.exe through taskkill and deletes or reinstalls
 * something. It then relaunches ehshell.exe. The actions share no state; each one reads WINDIR or
 * a special folder itself. Main never creates the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;

using Microsoft.Win32;

namespace mcrobot
{
    /// <summary>
    /// Empty form with a 184x54 client area and no controls; Main never constructs it, so it
    /// appears only if other code creates it.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Stays null because InitializeComponent adds nothing to it; Dispose checks for null
        /// before disposing it.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public Form1()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(184, 54);
            this.Name = "Form1";
            this.Text = "MCRobot";
        }
         
        /// <summary>
        /// With no arguments nothing runs and the process exits. Only param[0] is read, and the
        /// tests use exact or prefix matches, so at most one action runs per call.
        /// </summary>
        [STAThread]
        static void Main(string[] param)
        {
            if (param.Length > 0)
            {
                if (param[0] == "ResetCurrentMCEConfiguration") ResetCurrentMCEConfiguration();
                // Prefix match, because the component keywords follow in the same argument. For
                // example, "ReinstallNotCorrectWorkingMCEComponentstvdvd" reinstalls tv and dvd.
                if (param[0].StartsWith("ReinstallNotCorrectWorkingMCEComponents")) ReinstallNotCorrectWorkingMCEComponents(param[0]);
                if (param[0] == "ResetEPGData") ResetEPGData();
                if (param[0] == "ResetWMPLibrary") ResetWMPLibrary();
                if (param[0] == "ResetMCEErrorLog") ResetMCEErrorLog();
            }
        }

        /// <summary>
        /// Everything is inside one try with an empty catch, so any failure, such as a missing
        /// ehshell.exe, ends the method silently.
        /// </summary>
        private static void ResetCurrentMCEConfiguration()
        {
            try
            {
                //Kill ehshell.exe if configuration is loaded from it
                ProcessStartInfo processInfo = new ProcessStartInfo("taskkill.exe", "/f /im ehshell.exe");
                // CreateNoWindow takes effect only when UseShellExecute is false. Process.Start
                // returns without waiting for taskkill to finish.
                processInfo.UseShellExecute = false;
                processInfo.CreateNoWindow = true;
                Process.Start(processInfo);

                //Kill ehtray.exe if configuration is loaded  from it
                ProcessStartInfo processInfo3 = new ProcessStartInfo("taskkill.exe", "/f /im ehtray.exe");
                processInfo3.UseShellExecute = false;
                processInfo3.CreateNoWindow = true;
                Process.Start(processInfo3);

                string windowspath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string userpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string windir = Environment.GetEnvironmentVariable("WINDIR");
                // Both the machine-wide and the per-user config are removed. File.Delete does not
                // throw when the file is absent.
                File.Delete(windowspath + "\\Microsoft\\eHome\\ehshell.config");
                File.Delete(userpath + "\\Microsoft\\eHome\\ehshell.config");

                // Taskkill is not awaited, so this two-second pause gives the killed processes
                // time to exit before the shell is relaunched.
                Thread.Sleep(2000);
                Process.Start(windir + "\\eHome\\ehshell.exe", "/HOMEPAGE:FR.WELCOME.XML /PUSHSTARTPAGE:TRUE");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The kills run outside the try, so a failure to start taskkill throws out to Main.
        /// Keywords are checked by substring in a fixed order: tv, video, music, radio, dvd,
        /// website. The order inside the argument does not matter.
        /// </summary>
        private static void ReinstallNotCorrectWorkingMCEComponents(string parameter)
        {
            //Kill ehshell.exe
            ProcessStartInfo processInfo = new ProcessStartInfo("taskkill.exe", "/f /im ehshell.exe");
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            Process.Start(processInfo);

            //Kill ehtray.exe
            ProcessStartInfo processInfo3 = new ProcessStartInfo("taskkill.exe", "/f /im ehtray.exe");
            processInfo3.UseShellExecute = false;
            processInfo3.CreateNoWindow = true;
            Process.Start(processInfo3);

            string windir = Environment.GetEnvironmentVariable("WINDIR");

            try
            {
                // IndexOf(string) is case-sensitive, so "TV" would not match. Each match waits two
                // seconds and then starts medctrro without waiting for it. "tvdvd" means two
                // launches and four seconds of sleep.
                if (parameter.IndexOf("tv") != -1)
                {
                    Thread.Sleep(2000);
                    Process.Start(windir + "\\eHome\\medctrro.exe", " tv:reinstall");
                }


                if (parameter.IndexOf("video") != -1)
                {
                    Thread.Sleep(2000);
                    Process.Start(windir + "\\eHome\\medctrro.exe", " video:reinstall");
                }


                if (parameter.IndexOf("music") != -1)
                {
                    Thread.Sleep(2000);
                    Process.Start(windir + "\\eHome\\medctrro.exe", " music:reinstall");
                }


                if (parameter.IndexOf("radio") != -1)
                {
                    Thread.Sleep(2000);
                    Process.Start(windir + "\\eHome\\medctrro.exe", " radio:reinstall");
                }


                if (parameter.IndexOf("dvd") != -1)
                {
                    Thread.Sleep(2000);
                    Process.Start(windir + "\\eHome\\medctrro.exe", " dvd:reinstall");
                }


                if (parameter.IndexOf("website") != -1)
                {
                    Thread.Sleep(2000);
                    Process.Start(windir + "\\eHome\\medctrro.exe", " website:reinstall");
                }

                // Runs once, after all reinstall launches have started. Those launches are not
                // awaited and may still be running when the shell starts.
                StartMCE();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The kills and the folder listing are outside any try. A failure there throws out of the
        /// method.
        /// </summary>
        private static void ResetEPGData()
        {
            //Kill ehshell.exe
            ProcessStartInfo processInfo = new ProcessStartInfo("taskkill.exe", "/f /im ehshell.exe");
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            Process.Start(processInfo);

            //Kill ehtray.exe
            ProcessStartInfo processInfo3 = new ProcessStartInfo("taskkill.exe", "/f /im ehtray.exe");
            processInfo3.UseShellExecute = false;
            processInfo3.CreateNoWindow = true;
            Process.Start(processInfo3);


            //Delete EPG Data
            string windowspath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Only files directly in the epg folder are deleted and subfolders are left alone,
            // which is why prefs\epg.xml is removed separately below. A missing epg folder throws
            // out of this method before StartMCE runs. Each delete is guarded on its own, so a file
            // that is still held open is skipped and the shell is still restarted.
            string[] files = Directory.GetFiles(windowspath + "\\Microsoft\\eHome\\epg");
            foreach (string file in files)
            {
                //If File
                if (File.Exists(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch { }

                }
            }
            try
            {
                // Checked separately because it lives in a subfolder that the loop above does not
                // reach.
                if (File.Exists(windowspath + "\\Microsoft\\eHome\\epg\\prefs\\epg.xml")) File.Delete(windowspath + "\\Microsoft\\eHome\\epg\\prefs\\epg.xml");
            }
            catch { }
            StartMCE();
        }

        /// <summary>
        /// Deletes top-level files under LocalApplicationData\Microsoft\Media Player whose names
        /// start with "CurrentDatabase", then restarts the shell. A missing folder throws before
        /// StartMCE runs.
        /// </summary>
        private static void ResetWMPLibrary()
        {
            //Kill ehshell.exe
            ProcessStartInfo processInfo = new ProcessStartInfo("taskkill.exe", "/f /im ehshell.exe");
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            Process.Start(processInfo);

            //Kill ehtray.exe
            ProcessStartInfo processInfo3 = new ProcessStartInfo("taskkill.exe", "/f /im ehtray.exe");
            processInfo3.UseShellExecute = false;
            processInfo3.CreateNoWindow = true;
            Process.Start(processInfo3);


            //Delete Database File
            string userpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string[] files = Directory.GetFiles(userpath + "\\Microsoft\\Media Player");
            // Used only to strip the folder prefix from each full path that GetFiles returns.
            string folderpath = userpath + "\\Microsoft\\Media Player";
            string filename;
            foreach (string file in files)
            {
                // Skips the folder path plus one backslash. For example, folderpath +
                // "\\CurrentDatabaseA" yields "CurrentDatabaseA".
                filename = file.Substring(folderpath.Length + 1);
                // StartsWith is case-sensitive here. Files whose names merely contain the word are
                // kept.
                if (filename.StartsWith("CurrentDatabase"))
                {
                    // Each delete is guarded on its own, so a locked file is skipped and the
                    // remaining ones are still tried.
                    try
                    {
                        File.Delete(file);
                    }
                    catch { }
                }
            }
            StartMCE();
        }

        /// <summary>
        /// The inner try lets StartMCE run even when the log delete fails. The outer try swallows
        /// failures from the kills or the restart.
        /// </summary>
        private static void ResetMCEErrorLog()
        {
            try
            {
                //Kill ehshell.exe 
                ProcessStartInfo processInfo = new ProcessStartInfo("taskkill.exe", "/f /im ehshell.exe");
                processInfo.UseShellExecute = false;
                processInfo.CreateNoWindow = true;
                Process.Start(processInfo);

                //Kill ehtray.exe 
                ProcessStartInfo processInfo3 = new ProcessStartInfo("taskkill.exe", "/f /im ehtray.exe");
                processInfo3.UseShellExecute = false;
                processInfo3.CreateNoWindow = true;
                Process.Start(processInfo3);

                string windir = Environment.GetEnvironmentVariable("WINDIR");


                try
                {
                    // Removes the event log file under System32\config. If the file is in use, the
                    // delete fails silently.
                    if (File.Exists(windir + "\\System32\\config\\Media Ce.evt")) File.Delete(windir + "\\System32\\config\\Media Ce.evt");
                }
                catch
                {
                }

                StartMCE();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Starts ehshell.exe with no arguments and does not wait for it. A failure to start throws
        /// to the caller. ResetEPGData and ResetWMPLibrary do not catch it.
        /// </summary>
        public static void StartMCE()
        {
            string windir = Environment.GetEnvironmentVariable("WINDIR");
            Process.Start(windir + "\\eHome\\ehshell.exe");
        }

        /// <summary>
        /// Main does not call this method. It reads "path" from
        /// HKLM\SOFTWARE\DalveBex\MCECustomizer and passes "&lt;path&gt;\mcecustomizer.mcl" to
        /// ehshell in quotes. A path of C:\X gives "C:\X\mcecustomizer.mcl".
        /// </summary>
        public static void StartMCECustomizer()
        {
            string windir = Environment.GetEnvironmentVariable("WINDIR");

            // CreateSubKey opens the key, creating it if absent, and needs write access to HKLM.
            RegistryKey regkey = Registry.LocalMachine;
            //Open the Key
            regkey = regkey.CreateSubKey("SOFTWARE\\DalveBex\\MCECustomizer");
            //determine the path from the registry
            Process.Start(windir + "\\eHome\\ehshell.exe", "\"" + regkey.GetValue("path").ToString() + "\\mcecustomizer.mcl\"");
            regkey.Close();
        }

        /// <summary>
        /// Main does not call this method. It kills the tray and the shell, runs medctrro once for
        /// each marker found in the argument, then restarts the shell.
        /// </summary>
        public static void SaveStartMenuItems(String parameter)
        {
            //Kill ehtray.exe
            ProcessStartInfo processInfo = new ProcessStartInfo("taskkill.exe", "/f /im ehtray.exe");
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            Process.Start(processInfo);

            //Kill ehshell.exe if configuration is loaded from it
            ProcessStartInfo processInfo2 = new ProcessStartInfo("taskkill.exe", "/f /im ehshell.exe");
            processInfo2.UseShellExecute = false;
            processInfo2.CreateNoWindow = true;
            Process.Start(processInfo2);

            string windir = Environment.GetEnvironmentVariable("WINDIR");

            // Each three-letter marker is a component letter around S (show) or H (hide): A tv, B
            // video, E music, F website, C radio, D dvd. "ASAEHE" shows tv icons and hides music
            // icons. LastIndexOf only tests for presence.
            if (parameter.LastIndexOf("ASA") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " tv:showicons");
            if (parameter.LastIndexOf("BSB") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " video:showicons");
            if (parameter.LastIndexOf("ESE") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " music:showicons");
            if (parameter.LastIndexOf("FSF") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " website:showicons");
            if (parameter.LastIndexOf("CSC") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " radio:showicons");
            if (parameter.LastIndexOf("DSD") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " dvd:showicons");
            // Hide launches start after any show launches, but none are awaited. If both markers
            // for one component appear, the order in which they finish is not fixed.
            if (parameter.LastIndexOf("AHA") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " tv:hideicons");
            if (parameter.LastIndexOf("BHB") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " video:hideicons");
            if (parameter.LastIndexOf("EHE") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " music:hideicons");
            if (parameter.LastIndexOf("FHF") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " website:hideicons");
            if (parameter.LastIndexOf("CHC") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " radio:hideicons");
            if (parameter.LastIndexOf("DHD") != -1) Process.Start(windir + "\\eHome\\medctrro.exe", " dvd:hideicons");


            // Pause before the relaunch, because neither the kills nor the medctrro runs are
            // waited on.
            Thread.Sleep(2000);
            Process.Start(windir + "\\eHome\\ehshell.exe");
        }
    }
}
