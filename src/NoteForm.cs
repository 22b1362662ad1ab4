/*
 * The dialog opens with the unit's current Note and writes the box back only in the OK handler;
 * Esc maps to Cancel, and neither Cancel nor closing the window touches Note.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace digiVitGui
{
    /// <summary>
    /// Edits the note kept for one digiVIT; OK stores the text in its Note, Cancel leaves it.
    /// </summary>
    public class NoteForm : Form
    {
        private digiVitForm.DigiVit m_digiVit;

        private IContainer components = null;
        private Label lblDigiVit;
        private TextBox txtNote;
        private Button btnOK;
        private Button btnCancel;

        public NoteForm(digiVitForm.DigiVit digiVit)
        {
            InitializeComponent();

            m_digiVit = digiVit;
            lblDigiVit.Text = digiVit.MacAddress + "  " + digiVit.IpAddress;
            txtNote.Text = digiVit.Note;
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // Writes into the unit object the caller passed in, so every holder of that object
            // sees the change; the button's DialogResult then closes the dialog.
            m_digiVit.Note = txtNote.Text;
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
            this.txtNote = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblDigiVit
            // 
            this.lblDigiVit.AutoSize = true;
            this.lblDigiVit.Location = new System.Drawing.Point(13, 9);
            this.lblDigiVit.Name = "lblDigiVit";
            this.lblDigiVit.TabIndex = 0;
            // 
            // txtNote
            // 
            this.txtNote.Location = new System.Drawing.Point(13, 29);
            this.txtNote.Multiline = true;
            this.txtNote.Name = "txtNote";
            this.txtNote.Size = new System.Drawing.Size(400, 80);
            this.txtNote.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(257, 117);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(338, 117);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            // 
            // NoteForm
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(425, 152);
            this.Controls.Add(this.lblDigiVit);
            this.Controls.Add(this.txtNote);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Name = "NoteForm";
            this.Text = "Add Note";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
