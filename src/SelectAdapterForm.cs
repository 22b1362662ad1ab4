/*
 * Dialog that lists adapter descriptions and reports the one picked. The first entry is
 * preselected and returned by GetChoice unless a mouse click on another item changes it; with a
 * null or empty list, GetChoice returns null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace digiVitGui
{
    public class SelectAdapterForm : Form
    {
        private List<string> m_choices;
        private string m_strChoice;

        private IContainer components = null;
        private ListBox listBox;

        public SelectAdapterForm(List<string> adapters)
        {
            InitializeComponent();

            m_choices = adapters;
            if (adapters != null && adapters.Count > 0)
            {
                listBox.Items.AddRange(adapters.ToArray());
                listBox.SelectedIndex = 0;

                m_strChoice = adapters[0];
            }

        }

        public string GetChoice()
        {
            return m_strChoice;
        }

        /// <summary>
        /// The list box was filled from m_choices in order, so a clicked index maps directly into
        /// it; clicks on empty space below the items are ignored.
        /// </summary>
        private void listBox_MouseClick(object sender, MouseEventArgs e)
        {
            int index = this.listBox.IndexFromPoint(e.Location);
            if (index != System.Windows.Forms.ListBox.NoMatches)
            {
                m_strChoice = m_choices[index];
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; it wires listBox_MouseClick, which is the only handler that updates the
        /// choice.
        /// </summary>
        private void InitializeComponent()
        {
            this.listBox = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // listBox
            // 
            this.listBox.FormattingEnabled = true;
            this.listBox.Location = new System.Drawing.Point(13, 13);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(512, 147);
            this.listBox.TabIndex = 0;
            this.listBox.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listBox_MouseClick);
            // 
            // SelectAdapterForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(537, 172);
            this.Controls.Add(this.listBox);
            this.Name = "SelectAdapterForm";
            this.Text = "Select Ethernet Adapter";
            this.ResumeLayout(false);
        }
    }
}
