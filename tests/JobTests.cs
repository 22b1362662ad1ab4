using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace digiVitGui.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartListsBothUnits()
        {
            using (digiVitForm form = Rig.Start())
            {
                DataGridView grid = Rig.Control<DataGridView>(form, "dataGridView");
                Assert.Equal(2, grid.Rows.Count);
                var units = Rig.Units(form).OrderBy(unit => unit.MacAddress).ToList();
                Assert.Equal(new[] { "02:00:00:00:00:01", "02:00:00:00:00:02" }, new[] { units[0].MacAddress, units[1].MacAddress });
                Assert.Equal(new[] { "192.168.0.145", "192.168.0.146" }, new[] { units[0].IpAddress, units[1].IpAddress });
                Assert.All(units, unit => Assert.Equal("digiVIT stand-in rev 1.0", unit.Revision));
                Assert.True(units[0].AddressWarn);
                Assert.False(units[1].AddressWarn);
                Assert.Equal(Color.Yellow, grid.Rows[Rig.Units(form).IndexOf(units[0])].DefaultCellStyle.BackColor);
                Assert.EndsWith("on pc", Rig.Control<Label>(form, "lblTable").Text);
            }
        }
    }
}
