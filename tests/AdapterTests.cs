/*
 * Checks that when no unit answers at start-up, the main form lets the user choose the network
 * adapter. A dialog handler registered first records the adapter list, simulates a left click on
 * the second entry through the private click handler, and closes the dialog. The form must then
 * report that adapter.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace digiVitGui.Tests
{
    //
    // Run inside dvpc with no unit up (stubs/testnet.sh up 0)
    //
    [Trait("Category", "NoUnit")]
    public class AdapterTests
    {
        [Fact]
        public void NoUnitAnsweringLetsTheUserPickTheAdapter()
        {
            List<string> listed = null;
            // Registered before Start, because the dialog opens while the form is starting.
            Rig.WhenOpen<SelectAdapterForm>(dialog =>
            {
                ListBox listBox = Rig.Control<ListBox>(dialog, "listBox");
                listed = listBox.Items.Cast<string>().ToList();
                Rectangle item = listBox.GetItemRectangle(1);
                typeof(SelectAdapterForm).GetMethod("listBox_MouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(dialog, new object[] { listBox, new MouseEventArgs(MouseButtons.Left, 1, item.X + 2, item.Y + 2, 0) });
                dialog.Close();
            });

            using (digiVitForm form = Rig.Start())
            {
                Assert.Equal(new[] { "pc", "pc2" }, listed);
                Assert.EndsWith("on pc2", Rig.Control<Label>(form, "lblTable").Text);
            }
        }
    }
}
