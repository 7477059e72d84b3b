/*
 * Finds the direct child processes of a process, reading the per-thread children files under /proc
 * where that folder exists and otherwise asking WMI for Win32_Process rows whose parent is this
 * process. Ids are gathered first and only then opened as Process objects, and the result is a
 * finished list, not a lazy sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace Dorveren.LN.Transfer.Utils
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The direct children of the process. Linux keeps them in /proc/PID/task/*/children;
        /// Windows answers through WMI.
        /// </summary>
        public static IEnumerable<Process> GetChildProcesses(this Process process)
        {
            List<int> ids = new List<int>();
            string taskFolder = string.Format("/proc/{0}/task", process.Id);
            if (Directory.Exists(taskFolder))
            {
                foreach (string task in Directory.GetDirectories(taskFolder))
                {
                    // A thread may end between listing and reading, or its file may be unreadable;
                    // that thread is then skipped.
                    try
                    {
                        // Each file holds PIDs separated by spaces, e.g. "412 415 " gives 412 and
                        // 415; empty parts are dropped.
                        foreach (string id in File.ReadAllText(Path.Combine(task, "children")).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            ids.Add(int.Parse(id));
                    }
                    catch (IOException) { }
                }
            }
            else
            {
                string query = "SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = " + process.Id;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject child in searcher.Get())
                        ids.Add(Convert.ToInt32(child["ProcessId"]));
                }
            }

            List<Process> children = new List<Process>();
            foreach (int id in ids)
            {
                try
                {
                    // A child that has exited since its id was read throws here and is left out.
                    children.Add(Process.GetProcessById(id));
                }
                catch (ArgumentException) { } // already exited
            }
            return children;
        }
    }
}
