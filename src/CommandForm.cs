/*
 * Each Send click passes the typed text to the main form's SendDigiVitCommand for the unit given
 * to the constructor. The read-only reply box then shows that unit's LastRxResponse on success, or
 * a fixed message on failure. The label shows the unit's MAC and IP address.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace digiVitGui
{
    /// <summary>
    /// Sends typed commands to one digiVIT and shows each reply, until the dialog is closed.
    /// </summary>
    public class CommandForm : Form
    {
        private digiVitForm.DigiVit m_digiVit;

        private IContainer components = null;
        private Label lblDigiVit;
        private TextBox txtCommand;
        private Button btnSend;
        private TextBox txtResponse;

        public CommandForm(digiVitForm.DigiVit digiVit)
        {
            InitializeComponent();

            m_digiVit = digiVit;
            lblDigiVit.Text = digiVit.MacAddress + "  " + digiVit.IpAddress;
        }

        private void btnSend_Click(object sender, System.EventArgs e)
        {
            // The reply is read from the unit object, so SendDigiVitCommand must have stored it
            // there before returning true.
            if (digiVitForm.GetInstance().SendDigiVitCommand(m_digiVit, txtCommand.Text))
            {
                txtResponse.Text = m_digiVit.LastRxResponse;
            }
            else
            {
                txtResponse.Text = "No response received";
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

        private void InitializeComponent()
        {
            this.lblDigiVit = new System.Windows.Forms.Label();
            this.txtCommand = new System.Windows.Forms.TextBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.txtResponse = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lblDigiVit
            // 
            this.lblDigiVit.AutoSize = true;
            this.lblDigiVit.Location = new System.Drawing.Point(13, 9);
            this.lblDigiVit.Name = "lblDigiVit";
            this.lblDigiVit.TabIndex = 0;
            // 
            // txtCommand
            // 
            this.txtCommand.Location = new System.Drawing.Point(13, 29);
            this.txtCommand.Name = "txtCommand";
            this.txtCommand.Size = new System.Drawing.Size(319, 20);
            this.txtCommand.TabIndex = 1;
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(338, 27);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 2;
            this.btnSend.Text = "Send";
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // txtResponse
            // 
            this.txtResponse.Location = new System.Drawing.Point(13, 57);
            this.txtResponse.Name = "txtResponse";
            this.txtResponse.ReadOnly = true;
            this.txtResponse.Size = new System.Drawing.Size(400, 20);
            this.txtResponse.TabIndex = 3;
            // 
            // CommandForm
            // 
            this.AcceptButton = this.btnSend;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(425, 89);
            this.Controls.Add(this.lblDigiVit);
            this.Controls.Add(this.txtCommand);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.txtResponse);
            this.Name = "CommandForm";
            this.Text = "Send Command";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
