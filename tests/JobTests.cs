/*
 * Runs each job through the real main form against two test units on an isolated network, checking
 * the form's unit list, its grid and each unit's command log. Log checks count a unit's lines
 * before acting and compare only the later lines, so traffic from start-up or earlier tests is
 * ignored. Units are looked up by MAC address, since no test assumes which row each lands in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace digiVitGui.Tests
{
    //
    // The program's jobs, run through the real form inside dvpc with two stand-in units up
    //
    public class JobTests
    {
        /// <summary>
        /// Appends one digit to a fixed MAC prefix, so it only covers units 0 to 9; Single fails
        /// the test if discovery listed that unit zero times or more than once.
        /// </summary>
        private static digiVitForm.DigiVit Unit(digiVitForm form, int nUnit)
        {
            return Rig.Units(form).Single(unit => unit.MacAddress == "02:00:00:00:00:0" + nUnit);
        }

        [Fact]
        public void StartListsBothUnits()
        {
            using (digiVitForm form = Rig.Start())
            {
                DataGridView grid = Rig.Control<DataGridView>(form, "dataGridView");
                Assert.Equal(2, grid.Rows.Count);
                Assert.Equal("192.168.0.145", Unit(form, 1).IpAddress);
                Assert.Equal("192.168.0.146", Unit(form, 2).IpAddress);
                Assert.All(Rig.Units(form), unit => Assert.Equal("digiVIT stand-in rev 1.0", unit.Revision));
                Assert.True(Unit(form, 1).AddressWarn);
                Assert.False(Unit(form, 2).AddressWarn);
                // The warned unit's row is found through its list index, which assumes the grid
                // shows the list in the same order, and it must be painted yellow.
                Assert.Equal(Color.Yellow, grid.Rows[Rig.Units(form).IndexOf(Unit(form, 1))].DefaultCellStyle.BackColor);
                Assert.EndsWith("on pc", Rig.Control<Label>(form, "lblTable").Text);
            }
        }

        [Fact]
        public void RerunDiscoveryListsTheUnitsAfresh()
        {
            using (digiVitForm form = Rig.Start())
            {
                List<digiVitForm.DigiVit> before = Rig.Units(form).ToList();
                // Log length before the click, so only requests from the new discovery are
                // compared; unit 2 must receive exactly one RXR.
                int nRequests = Rig.UnitLog(2).Length;

                Rig.Control<Button>(form, "btnRunDiscovery").PerformClick();

                Assert.Equal(2, Rig.Units(form).Count);
                // No unit object may survive, so rerunning discovery must rebuild the list rather
                // than update it.
                Assert.DoesNotContain(Rig.Units(form), unit => before.Contains(unit));
                Assert.Equal(new[] { "RXR" }, Rig.UnitLog(2).Skip(nRequests));
            }
        }

        [Fact]
        public void UpdateAllReadingsReadsEachUnit()
        {
            using (digiVitForm form = Rig.Start())
            {
                Rig.Control<Button>(form, "btnReadDigiVits").PerformClick();

                Assert.All(Rig.Units(form), unit =>
                {
                    Assert.Equal("MD", unit.LastTxCommand);
                    // LastReading is the raw reply divided by 1000 and formatted with the current
                    // culture, e.g. a reply of 1234 gives 1.234, or 1,234 where a comma is the
                    // decimal mark.
                    Assert.Equal((int.Parse(unit.LastRxResponse) / 1000.0).ToString(), unit.LastReading);
                    Assert.NotNull(unit.TimeStamp);
                    Assert.True(unit.UnixEpochTime > 1700000000);
                });
            }
        }

        [Fact]
        public void UpdateAllTemperaturesReadsEachUnit()
        {
            using (digiVitForm form = Rig.Start())
            {
                Rig.Control<Button>(form, "btnUpdateTemps").PerformClick();

                Assert.All(Rig.Units(form), unit =>
                {
                    Assert.Equal("MEK", unit.LastTxCommand);
                    Assert.Matches(@"^\d+\.\d$", unit.Temperature);
                });
            }
        }

        [Fact]
        public void RowUpdateReadingReadsThatUnitOnly()
        {
            using (digiVitForm form = Rig.Start())
            {
                Rig.RowMenu(form, Rig.Units(form).IndexOf(Unit(form, 2)), "UpdateReading_Clicked");

                Assert.Equal((int.Parse(Unit(form, 2).LastRxResponse) / 1000.0).ToString(), Unit(form, 2).LastReading);
                // Unit 1 still has no reading, so the row action read only the clicked unit.
                Assert.Null(Unit(form, 1).LastReading);
            }
        }

        [Fact]
        public void RowUpdateTemperatureReadsThatUnitOnly()
        {
            using (digiVitForm form = Rig.Start())
            {
                Rig.RowMenu(form, Rig.Units(form).IndexOf(Unit(form, 2)), "UpdateTemp_Clicked");

                Assert.Matches(@"^\d+\.\d$", Unit(form, 2).Temperature);
                Assert.Null(Unit(form, 1).Temperature);
            }
        }

        [Fact]
        public void AcquireFftDataReadsTheWholeBlock()
        {
            using (digiVitForm form = Rig.Start())
            {
                int nRequests = Rig.UnitLog(1).Length;

                Rig.RowMenu(form, Rig.Units(form).IndexOf(Unit(form, 1)), "AcquireFFTData_Clicked");

                // Exactly RUR, then A, then 512 block reads from MB 0 to MB 511 in order, with
                // nothing else in between.
                IEnumerable<string> expected = new[] { "RUR", "A" }.Concat(Enumerable.Range(0, 512).Select(i => "MB " + i));
                Assert.Equal(expected, Rig.UnitLog(1).Skip(nRequests));
                Assert.StartsWith("MB 511", Unit(form, 1).LastTxCommand);
            }
        }

        [Fact]
        public void NoteIsKeptAcrossStartsAndCancelKeepsTheOld()
        {
            // The tick count makes the note unique to this run, so a note stored by an earlier run
            // cannot pass.
            string strNote = "note " + DateTime.Now.Ticks;
            string strIniFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\FensaVik\\digiVIT.ini";
            using (digiVitForm form = Rig.Start())
            {
                Rig.WhenOpen<NoteForm>(dialog =>
                {
                    Rig.Control<TextBox>(dialog, "txtNote").Text = strNote;
                    Rig.Control<Button>(dialog, "btnOK").PerformClick();
                });
                Rig.RowMenu(form, Rig.Units(form).IndexOf(Unit(form, 2)), "AddNote_Clicked");

                // Rediscovery replaces the unit objects, so the note seen afterwards must have
                // been carried over by the form from what it stored.
                Rig.Control<Button>(form, "btnRunDiscovery").PerformClick();
                Assert.Equal(strNote, Unit(form, 2).Note);
            }
            // The stored file after the first form is disposed, compared below to show that Cancel
            // writes nothing.
            string strStored = File.ReadAllText(strIniFile);

            using (digiVitForm form = Rig.Start())
            {
                Assert.Equal(strNote, Unit(form, 2).Note);

                Rig.WhenOpen<NoteForm>(dialog =>
                {
                    Rig.Control<TextBox>(dialog, "txtNote").Text = "dropped";
                    Rig.Control<Button>(dialog, "btnCancel").PerformClick();
                });
                Rig.RowMenu(form, Rig.Units(form).IndexOf(Unit(form, 2)), "AddNote_Clicked");

                Assert.Equal(strNote, Unit(form, 2).Note);
                Assert.Equal(strStored, File.ReadAllText(strIniFile));

                // A note saved while unit 2 is not answering keeps unit 2's note
                Rig.Shell("ip -n dvbr link set u2 down");
                // With unit 2's link down, rediscovery lists only unit 1. Saving unit 1's note
                // must not drop the absent unit 2's stored note, which must be back once its link
                // is up again.
                Rig.Control<Button>(form, "btnRunDiscovery").PerformClick();
                Rig.WhenOpen<NoteForm>(dialog =>
                {
                    Rig.Control<TextBox>(dialog, "txtNote").Text = "unit 1";
                    Rig.Control<Button>(dialog, "btnOK").PerformClick();
                });
                Rig.RowMenu(form, Rig.Units(form).IndexOf(Unit(form, 1)), "AddNote_Clicked");
                Rig.Shell("ip -n dvbr link set u2 up; sleep 1");
                Rig.Control<Button>(form, "btnRunDiscovery").PerformClick();
                Assert.Equal(strNote, Unit(form, 2).Note);
            }
        }

        [Fact]
        public void SendCommandShowsTheReplyOrTheRefusal()
        {
            using (digiVitForm form = Rig.Start())
            {
                List<string> replies = new List<string>();
                Rig.WhenOpen<CommandForm>(dialog =>
                {
                    foreach (string strCommand in new[] { "RUR", "XYZ" })
                    {
                        Rig.Control<TextBox>(dialog, "txtCommand").Text = strCommand;
                        Rig.Control<Button>(dialog, "btnSend").PerformClick();
                        // The reply box is read straight after each click, so the send must be
                        // finished when the click returns.
                        replies.Add(Rig.Control<TextBox>(dialog, "txtResponse").Text);
                    }
                    dialog.Close();
                });
                int nRow = Rig.Units(form).IndexOf(Unit(form, 1));
                Rig.RowMenu(form, nRow, "SendCommand_Clicked");

                // An unknown command still gets a reply, which is shown in place of the
                // no-response message and also appears in column 4 of the unit's grid row.
                Assert.Equal(new[] { "1000", "ERR XYZ" }, replies);
                Assert.Equal(new[] { "RUR", "XYZ" }, Rig.UnitLog(1).Skip(Rig.UnitLog(1).Length - 2));
                Assert.Equal("ERR XYZ", Rig.Control<DataGridView>(form, "dataGridView").Rows[nRow].Cells[4].Value);
            }
        }

        [Fact]
        public void ArpForAddressFindsWhetherAnAddressIsHeld()
        {
            using (digiVitForm form = Rig.Start())
            {
                form.SendDigiVitCommand(Unit(form, 1), "MEK");

                // False for unit 2's address, which is in use, and true for one no unit holds, so
                // a true result marks the address as free.
                Assert.False(form.ArpForAddress(new byte[] { 192, 168, 0, 146 }));
                Assert.True(form.ArpForAddress(new byte[] { 192, 168, 0, 201 }));
            }
        }

        [Fact]
        public void UpdateIpAddressMovesTheUnitToAFreeAddress()
        {
            using (digiVitForm form = Rig.Start())
            {
                int nRequests = Rig.UnitLog(1).Length;
                try
                {
                    Rig.RowMenu(form, Rig.Units(form).IndexOf(Unit(form, 1)), "UpdateIpAddress_Clicked");

                    string strAddress = Unit(form, 1).IpAddress;
                    Assert.StartsWith("192.168.0.", strAddress);
                    // The new address stays in the same subnet and avoids the three addresses
                    // already in use on the test network.
                    Assert.DoesNotContain(strAddress, new[] { "192.168.0.10", "192.168.0.145", "192.168.0.146" });
                    // The exact sequence: the fixed U command, SEA with the new address's dots
                    // turned into spaces, then RXR.
                    Assert.Equal(new[] { "U COLORADO", "SEA " + strAddress.Replace('.', ' '), "RXR" }, Rig.UnitLog(1).Skip(nRequests));
                }
                finally
                {
                    // Moves unit 1 back to its start address even when an assertion fails, so
                    // later tests find it where they expect.
                    form.SendDigiVitCommand(Unit(form, 1), "SEA 192 168 0 145");
                }
            }
        }

        [Fact]
        public void StreamToCloudPostsEachTickUntilStopped()
        {
            using (digiVitForm form = Rig.Start())
            {
                Button button = Rig.Control<Button>(form, "btnSendToCloud");
                button.PerformClick();
                // The tick handler is called directly rather than waiting on the timer, and the
                // pump gives the post time to reach the log.
                form.HandleTimerEvent();
                Rig.Pump(500);

                string[] posted = File.ReadAllLines("/tmp/dvrig/cloud.log");
                // Each unit's latest line in the log must hold its MAC and current reading, each
                // followed by a space.
                Assert.All(Rig.Units(form), unit => Assert.Contains(unit.MacAddress + " " + unit.LastReading + " ", posted.Last(line => line.StartsWith(unit.MacAddress))));

                // With the cloud service stopped, a failing post must leave the timer running;
                // only a second click on the button stops it.
                Rig.Shell("pkill -f stubs/cloud.py; sleep 1");
                form.HandleTimerEvent();

                Assert.True(Rig.Get<Timer>(form, "m_timer").Enabled);
                button.PerformClick();
                Assert.False(Rig.Get<Timer>(form, "m_timer").Enabled);
            }
        }
    }
}
