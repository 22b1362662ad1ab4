namespace digiVitGui
{
    partial class digiVitForm
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(digiVitForm));
            this.dataGridView = new System.Windows.Forms.DataGridView();
            this.btnReadDigiVits = new System.Windows.Forms.Button();
            this.lblTable = new System.Windows.Forms.Label();
            this.btnSendToCloud = new System.Windows.Forms.Button();
            this.btnRunDiscovery = new System.Windows.Forms.Button();
            this.btnUpdateTemps = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView
            // 
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells;
            this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView.Location = new System.Drawing.Point(12, 26);
            this.dataGridView.MultiSelect = false;
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.ReadOnly = true;
            this.dataGridView.RowHeadersVisible = false;
            this.dataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView.Size = new System.Drawing.Size(971, 249);
            this.dataGridView.TabIndex = 38;
            // 
            // btnReadDigiVits
            // 
            this.btnReadDigiVits.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnReadDigiVits.Location = new System.Drawing.Point(837, 283);
            this.btnReadDigiVits.Name = "btnReadDigiVits";
            this.btnReadDigiVits.Size = new System.Drawing.Size(147, 23);
            this.btnReadDigiVits.TabIndex = 39;
            this.btnReadDigiVits.Text = "Update All Readings";
            this.btnReadDigiVits.UseVisualStyleBackColor = true;
            this.btnReadDigiVits.Click += new System.EventHandler(this.btnUpdateReadings_Click);
            // 
            // lblTable
            // 
            this.lblTable.AutoSize = true;
            this.lblTable.Location = new System.Drawing.Point(14, 7);
            this.lblTable.Name = "lblTable";
            this.lblTable.Size = new System.Drawing.Size(102, 13);
            this.lblTable.TabIndex = 40;
            this.lblTable.Text = "digiVITs Discovered";
            // 
            // btnSendToCloud
            // 
            this.btnSendToCloud.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSendToCloud.Location = new System.Drawing.Point(836, 313);
            this.btnSendToCloud.Name = "btnSendToCloud";
            this.btnSendToCloud.Size = new System.Drawing.Size(147, 23);
            this.btnSendToCloud.TabIndex = 41;
            this.btnSendToCloud.Text = "Stream Data to Cloud";
            this.btnSendToCloud.UseVisualStyleBackColor = true;
            this.btnSendToCloud.Visible = false;
            this.btnSendToCloud.Click += new System.EventHandler(this.btnSendToCloud_Click);
            // 
            // btnRunDiscovery
            // 
            this.btnRunDiscovery.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRunDiscovery.Location = new System.Drawing.Point(15, 281);
            this.btnRunDiscovery.Name = "btnRunDiscovery";
            this.btnRunDiscovery.Size = new System.Drawing.Size(147, 23);
            this.btnRunDiscovery.TabIndex = 42;
            this.btnRunDiscovery.Text = "Re-run Discovery";
            this.btnRunDiscovery.UseVisualStyleBackColor = true;
            this.btnRunDiscovery.Click += new System.EventHandler(this.btnRunDiscovery_Click);
            // 
            // btnUpdateTemps
            // 
            this.btnUpdateTemps.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUpdateTemps.Location = new System.Drawing.Point(417, 283);
            this.btnUpdateTemps.Name = "btnUpdateTemps";
            this.btnUpdateTemps.Size = new System.Drawing.Size(147, 23);
            this.btnUpdateTemps.TabIndex = 43;
            this.btnUpdateTemps.Text = "Update All Temperatures";
            this.btnUpdateTemps.UseVisualStyleBackColor = true;
            this.btnUpdateTemps.Click += new System.EventHandler(this.btnUpdateTemps_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(877, 3);
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(103, 20);
            this.textBox1.TabIndex = 44;
            this.textBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // digiVitForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(996, 348);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.btnUpdateTemps);
            this.Controls.Add(this.btnRunDiscovery);
            this.Controls.Add(this.btnSendToCloud);
            this.Controls.Add(this.lblTable);
            this.Controls.Add(this.btnReadDigiVits);
            this.Controls.Add(this.dataGridView);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "digiVitForm";
            this.Text = "digiVIT GUI";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.DataGridView dataGridView;
        private System.Windows.Forms.Button btnReadDigiVits;
        private System.Windows.Forms.Label lblTable;
        private System.Windows.Forms.Button btnSendToCloud;
        private System.Windows.Forms.Button btnRunDiscovery;
        private System.Windows.Forms.Button btnUpdateTemps;
        private System.Windows.Forms.TextBox textBox1;
    }
}
