namespace HTServer
{
    partial class FormSelectDependency
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only when called from Dispose, not from a finalizer.
            // The base call always runs, so the form's own window handle is still released.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.comboBoxTfServers = new System.Windows.Forms.ComboBox();
            this.buttonOk = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonAvbryt = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // comboBoxTfServers
            // 
            this.comboBoxTfServers.FormattingEnabled = true;
            this.comboBoxTfServers.Location = new System.Drawing.Point(31, 78);
            this.comboBoxTfServers.Name = "comboBoxTfServers";
            this.comboBoxTfServers.Size = new System.Drawing.Size(320, 21);
            this.comboBoxTfServers.TabIndex = 0;
            this.comboBoxTfServers.TextChanged += new System.EventHandler(this.comboBoxTfServers_TextChanged);
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(31, 114);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(28, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(323, 39);
            this.label1.TabIndex = 3;
            this.label1.Text = "HTServer for RDM11 er avhengig av CordelTfServer for å\r\nlagre data i Cordel. Vel";
            this.label1.Text += "g hvilken CordelTfServer denne instllasjonen\r\nav HTServer skal være avhengig av.";
            // 
            // buttonAvbryt
            // 
            this.buttonAvbryt.Location = new System.Drawing.Point(113, 114);
            this.buttonAvbryt.Name = "buttonAvbryt";
            this.buttonAvbryt.Size = new System.Drawing.Size(75, 23);
            this.buttonAvbryt.TabIndex = 4;
            this.buttonAvbryt.Text = "Avbryt";
            this.buttonAvbryt.UseVisualStyleBackColor = true;
            this.buttonAvbryt.Click += new System.EventHandler(this.buttonAvbryt_Click);
            // 
            // FormSelectDependency
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(397, 167);
            this.Controls.Add(this.buttonAvbryt);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.comboBoxTfServers);
            this.Name = "FormSelectDependency";
            this.Text = "Dependency";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// These controls are created in InitializeComponent. The constructor uses
        /// comboBoxTfServers and buttonOk only after that call.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBoxTfServers;
        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonAvbryt;
    }
}
