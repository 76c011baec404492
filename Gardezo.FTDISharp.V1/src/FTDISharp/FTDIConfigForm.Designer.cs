namespace Gardezo.FTDISharp
{
    partial class FTDIConfigForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button m_okBtn;
        private System.Windows.Forms.TextBox m_snTB;
        private System.Windows.Forms.Button m_writeConfBtn;
        private System.Windows.Forms.ComboBox m_devCB;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button m_cancelBtn;
        private System.Windows.Forms.Button m_applyBtn;
        private System.Windows.Forms.TextBox m_confFileTB;
        private System.Windows.Forms.Label label3;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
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
            this.m_okBtn = new System.Windows.Forms.Button();
            this.m_snTB = new System.Windows.Forms.TextBox();
            this.m_writeConfBtn = new System.Windows.Forms.Button();
            this.m_devCB = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.m_cancelBtn = new System.Windows.Forms.Button();
            this.m_applyBtn = new System.Windows.Forms.Button();
            this.m_confFileTB = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // m_okBtn
            // 
            this.m_okBtn.Location = new System.Drawing.Point(164, 100);
            this.m_okBtn.Name = "m_okBtn";
            this.m_okBtn.Size = new System.Drawing.Size(75, 23);
            this.m_okBtn.TabIndex = 1;
            this.m_okBtn.Text = "OK";
            this.m_okBtn.UseVisualStyleBackColor = true;
            this.m_okBtn.Click += new System.EventHandler(this.OnOkBtnClick);
            // 
            // m_snTB
            // 
            this.m_snTB.Location = new System.Drawing.Point(65, 36);
            this.m_snTB.Name = "m_snTB";
            this.m_snTB.Size = new System.Drawing.Size(153, 20);
            this.m_snTB.TabIndex = 2;
            this.m_snTB.TextChanged += new System.EventHandler(this.OnSNTBChanged);
            // 
            // m_writeConfBtn
            // 
            this.m_writeConfBtn.Location = new System.Drawing.Point(326, 62);
            this.m_writeConfBtn.Name = "m_writeConfBtn";
            this.m_writeConfBtn.Size = new System.Drawing.Size(75, 23);
            this.m_writeConfBtn.TabIndex = 3;
            this.m_writeConfBtn.Text = "Select...";
            this.m_writeConfBtn.UseVisualStyleBackColor = true;
            this.m_writeConfBtn.Click += new System.EventHandler(this.OnSelectFileBtnClick);
            // 
            // m_devCB
            // 
            this.m_devCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_devCB.FormattingEnabled = true;
            this.m_devCB.Location = new System.Drawing.Point(65, 9);
            this.m_devCB.Name = "m_devCB";
            this.m_devCB.Size = new System.Drawing.Size(153, 21);
            this.m_devCB.TabIndex = 4;
            this.m_devCB.SelectedIndexChanged += new System.EventHandler(this.OnDevCBChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(41, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Device";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 39);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(47, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "New SN";
            // 
            // m_cancelBtn
            // 
            this.m_cancelBtn.Location = new System.Drawing.Point(245, 100);
            this.m_cancelBtn.Name = "m_cancelBtn";
            this.m_cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.m_cancelBtn.TabIndex = 7;
            this.m_cancelBtn.Text = "Cancel";
            this.m_cancelBtn.UseVisualStyleBackColor = true;
            this.m_cancelBtn.Click += new System.EventHandler(this.OnCancelBtnClick);
            // 
            // m_applyBtn
            // 
            this.m_applyBtn.Location = new System.Drawing.Point(326, 100);
            this.m_applyBtn.Name = "m_applyBtn";
            this.m_applyBtn.Size = new System.Drawing.Size(75, 23);
            this.m_applyBtn.TabIndex = 8;
            this.m_applyBtn.Text = "Apply";
            this.m_applyBtn.UseVisualStyleBackColor = true;
            this.m_applyBtn.Click += new System.EventHandler(this.OnApplyBtnClick);
            // 
            // m_confFileTB
            // 
            this.m_confFileTB.Location = new System.Drawing.Point(65, 62);
            this.m_confFileTB.Name = "m_confFileTB";
            this.m_confFileTB.ReadOnly = true;
            this.m_confFileTB.Size = new System.Drawing.Size(255, 20);
            this.m_confFileTB.TabIndex = 9;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 65);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(37, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Config";
            // 
            // FTDIConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(413, 133);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.m_confFileTB);
            this.Controls.Add(this.m_applyBtn);
            this.Controls.Add(this.m_cancelBtn);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.m_devCB);
            this.Controls.Add(this.m_writeConfBtn);
            this.Controls.Add(this.m_snTB);
            this.Controls.Add(this.m_okBtn);
            this.Name = "FTDIConfigForm";
            this.Text = "FTDI Configuration";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
