/*
 * Sets up and removes a scheduled self-update mechanism. registerUpdater writes settings under a
 * caller-given registry key, then calls addDailyTaskToTaskScheduler three times to register daily
 * tasks that run the updater with that key as argument, at hours spread from a random start.
 * updateIfAvailable later checks the key's "updt" value and, when it is set, launches a temp copy
 * of the updater and shuts the app down. deleteUpdaterTasks removes the same three task names, so
 * naming must stay in step with registration.
 */
using Reason.rsEngine;
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace Reason.rsUtils
{
    public class Updater
	{
        /// <summary>
        /// Registers one task that runs the updater every day at the given hour, with the registry
        /// key as its argument; it returns without touching the scheduler when
        /// FeatureFlags.smethod_10(24) is true.
        /// </summary>
        private static void addDailyTaskToTaskScheduler(string registryKey, string updaterTaskName, string updaterExecutableFilePath, string taskDescription, string Author, int hour)
        {
            if (FeatureFlags.smethod_10(24)) return;
            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();

                td.RegistrationInfo.Description = taskDescription;
                td.Settings.Enabled = true;
                td.RegistrationInfo.Author = Author;
                // The task runs with the highest privileges available to its account.
                td.Principal.RunLevel = TaskRunLevel.Highest;

                DailyTrigger dt = new DailyTrigger();
                // The first run is today at hour:00 local time; hour must be 0-23 or the DateTime
                // constructor throws.
                dt.StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hour, 0, 0, 0);
                dt.DaysInterval = 1;
                dt.Enabled = true;

                td.Triggers.Add(dt);

                // The working directory is the updater's own folder.
                ExecAction action = new ExecAction(updaterExecutableFilePath, registryKey, Path.GetDirectoryName(updaterExecutableFilePath));
                td.Actions.Add(action);

                ts.RootFolder.RegisterTaskDefinition(updaterTaskName, td);
            }

        }

        private static string getProgramLoggingDetails()
        {
            // The ToString text of this EventLog is what registerUpdater stores under PLD.
            return new EventLogManager.EventLog("", "", "", "", "", 0, 0, 0, 0, 0, 0, 0, "", "").ToString();
        }

        internal static void registerUpdater(string applicationExecutablePath, string updaterExecutableFilePath, string updaterTaskName, string updaterDescription, string author, string registryKey, string updaterServerURL, string installerCommandLineArguments)
        {
            if (FeatureFlags.smethod_10(28)) return;
            string logsServer = "";
            string productName = "";




            // Product codes are compared case-insensitively via ToUpper; an unknown code leaves
            // both strings empty, and they are still written below.
            if(Manager.Product.ToUpper()=="BF") { logsServer = Constants.BF_LOGS_SERVER; productName = "Bytefence"; }
            else if (Manager.Product.ToUpper() == "AR") { logsServer = Constants.BF_LOGS_SERVER; productName = "AntiRansomware"; }
            else if (Manager.Product.ToUpper() == "RS"){ logsServer = Constants.REASON_LOGS_SERVER; productName = "Reason"; }


            // Resolved against the process's current directory, not the executable's folder, so
            // the stored path depends on where the app was started.
            string loggerExecutablePath = Path.Combine(Directory.GetCurrentDirectory(), Constants.LOGGER_EXECUTABLE_PATH);

             //Registry Initializator for Reason_Updater and Reason_Logger
            Registry.SetValue(registryKey, "PLD", getProgramLoggingDetails());
            Registry.SetValue(registryKey, "PRD", productName);
            Registry.SetValue(registryKey, "EPTH", applicationExecutablePath);
            Registry.SetValue(registryKey, "USRVU", updaterServerURL);
            Registry.SetValue(registryKey, "LGGRPTH", loggerExecutablePath);
            Registry.SetValue(registryKey, "LGGRSRVU", logsServer);
            Registry.SetValue(registryKey, "IARGS", installerCommandLineArguments);

            // NextDouble in [0,1) times 100 truncates to 0-99, and % 24 maps that to 0-23. For
            // example, 0.57 gives 57, so hour is 9, hour_s1 is 18 and hour_s2 is 3, and the three
            // daily runs fall 9, 9 and 6 hours apart.
            int hour = ((int)(new Random().NextDouble() * 100d) % 24); // pt 0-23
            int hour_s1 = (hour + 9) % 24;
            int hour_s2 = (hour + 18) % 24;

            // Task names are the base name, then the base plus " 0" and " 1"; deleteUpdaterTasks
            // looks up exactly these three.
            addDailyTaskToTaskScheduler(registryKey, updaterTaskName, updaterExecutableFilePath, updaterDescription, author, hour);
            addDailyTaskToTaskScheduler(registryKey, updaterTaskName + " " + 0, updaterExecutableFilePath, updaterDescription, author, hour_s1);
            addDailyTaskToTaskScheduler(registryKey, updaterTaskName + " " + 1, updaterExecutableFilePath, updaterDescription, author, hour_s2);
                                                          
        }


        /// <summary>
        /// A missing or empty "updt" value means there is nothing to do; otherwise the updater is
        /// started and the app is shut down.
        /// </summary>
        internal static void updateIfAvailable(string registryKey)
        {
            //if variable isn't available, there is no update at the moment
            if(String.IsNullOrEmpty((string)Registry.GetValue(registryKey, "updt", "")))
            {
                return;
            }

            //Copy updater to another location and execute it
            string from = Path.Combine(Directory.GetCurrentDirectory(), Constants.UPDATER_EXECUTABLE_PATH);
            string to = Path.Combine(Path.GetTempPath(), Constants.UPDATER_EXECUTABLE_PATH);
            // Overwrite is on, so a copy left by an earlier update is replaced, and the updater
            // then runs from the temp folder rather than the install folder.
            File.Copy(from, to, true);
          
            // The app exits right after starting the updater, so the updater may replace the
            // application's files.
            // The key is quoted, so that its backslashes and spaces reach the updater as they are.
            Process.Start(to, "\"" + registryKey + "\" force");
            // MessageLoop is true only when a WinForms message loop runs on this thread;
            // Application.Exit closes that loop, while a console process ends at once with exit
            // code 1.
            if (System.Windows.Forms.Application.MessageLoop)
            {
                // WinForms app
                System.Windows.Forms.Application.Exit();
            }
            else
            {
                // Console app
                System.Environment.Exit(1);
            }

        }

        /// <summary>
        /// This runs only when FeatureFlags.smethod_10(32) is true. Each name is checked with
        /// GetTask first, so missing tasks are skipped, and any exception is swallowed, so callers
        /// never see a failure.
        /// </summary>
        internal static void deleteUpdaterTasks(string updaterTaskName)
        {
            if (!FeatureFlags.smethod_10(32)) return;
            try
            {
                using (TaskService ts = new TaskService())
                {

                    string task = updaterTaskName;
                    if (ts.GetTask(task) != null)
                        ts.RootFolder.DeleteTask(task, true);
                    task = updaterTaskName + " " + 0;
                    if (ts.GetTask(task) != null)
                        ts.RootFolder.DeleteTask(task, true);
                    task = updaterTaskName + " " + 1;
                    if (ts.GetTask(task) != null)
                        ts.RootFolder.DeleteTask(task, true);
                }
            }catch(Exception){ }
        }

    }
}
