/*
 * Starts the real main form inside the test network namespace and reaches its private fields,
 * controls and handlers by reflection. Start refuses to run outside that namespace, then pumps
 * messages so start-up can finish. Dialogs the form opens are handled by WhenOpen timers set up
 * beforehand, and per-unit logs are read from files the test units write. Parallel runs are off
 * because every test shares one network.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace digiVitGui.Tests
{
    //
    // Starts the real form on the test network of stubs/testnet.sh and reaches its parts
    //
    static class Rig
    {
        public static string Shell(string strCommand)
        {
            // The command is wrapped in double quotes, so it must not contain any itself.
            Process process = Process.Start(new ProcessStartInfo("sh", "-c \"" + strCommand + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            string strOutput = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return strOutput.Trim();
        }

        public static digiVitForm Start()
        {
            // Nothing may be sent on the machine's own interfaces
            Assert.Equal("dvpc", Shell("ip netns identify"));

            digiVitForm form = new digiVitForm();
            form.Show();
            Pump(1500);
            return form;
        }

        public static void Pump(int nMilliseconds)
        {
            // Runs nMilliseconds / 50 rounds of 50 ms, so 500 gives 10 rounds and anything under
            // 50 pumps nothing.
            for (int i = 0; i < nMilliseconds / 50; ++i)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public static T Get<T>(digiVitForm form, string strName)
        {
            return (T)typeof(digiVitForm).GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static T Control<T>(Form form, string strName) where T : Control
        {
            // Searches child controls at any depth; Single throws unless exactly one has the name.
            return (T)form.Controls.Find(strName, true).Single();
        }

        public static System.ComponentModel.BindingList<digiVitForm.DigiVit> Units(digiVitForm form)
        {
            return Get<System.ComponentModel.BindingList<digiVitForm.DigiVit>>(form, "m_digiVits");
        }

        // Runs a row menu item's handler as if row 'nRow' had been right-clicked
        public static void RowMenu(digiVitForm form, int nRow, string strHandler)
        {
            typeof(digiVitForm).GetField("m_nDataGridRowClicked", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, nRow);
            typeof(digiVitForm).GetMethod(strHandler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        // Runs 'action' on the dialog of type T once it is open
        public static void WhenOpen<T>(Action<T> action) where T : Form
        {
            // A WinForms timer ticks on the UI thread, so the action runs while the dialog's modal
            // loop pumps messages; it stops at the first match, so each call handles one dialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += (sender, e) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (dialog != null)
                {
                    timer.Stop();
                    action(dialog);
                }
            };
            timer.Start();
        }

        // Commands that stand-in unit 'nUnit' has received, oldest first
        public static string[] UnitLog(int nUnit)
        {
            return File.ReadAllLines("/tmp/dvrig/dvu" + nUnit + ".log");
        }
    }
}
