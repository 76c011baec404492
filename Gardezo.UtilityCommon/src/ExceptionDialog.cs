/*
 * Shows a modal error dialog after an unhandled problem, naming the application, showing the
 * exception message and offering links to a saved error report and screenshot. The static Show
 * method builds the form, and the private constructor fills the designer's placeholder texts and
 * link ranges. Continue closes the dialog so the caller resumes, while Quit ends the application.
 * When isTerminating is set, Quit is the only choice left.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace Gardezo.UtilityCommon
{
    public class ExceptionDialog : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button _QuitButton;
        private System.Windows.Forms.Button _ContinueButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label _ReportDescription;
        /// <summary>
        /// One label carrying two link ranges whose LinkData are the report and screenshot paths
        /// passed to the constructor.
        /// </summary>
        private System.Windows.Forms.LinkLabel _Link;
        private System.Windows.Forms.Panel panel1;
        /// <summary>
        /// AutoEllipsis keeps a long exception message on its single 15-pixel line, cutting it with
        /// an ellipsis.
        /// </summary>
        private System.Windows.Forms.Label _Message;
        private System.Windows.Forms.Label _Description;
        private System.Windows.Forms.PictureBox _Icon;

        /// <summary>
        /// With isTerminating, Continue is disabled, so Quit, which exits the application, is the
        /// only way out. The control box is off, so there is no close button.
        /// </summary>
        private ExceptionDialog(string appName, string message, string reportFilename, string screenshotFilename, bool isTerminating)
        {
            // Must run first, because every control field stays null until InitializeComponent
            // creates it.
            InitializeComponent();

            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;

            // For appName "Editor", the title bar reads "Editor Error".
            Text = appName + " Error";

            if (isTerminating)
            {
                _ContinueButton.Enabled = false;
                _Description.Text = String.Format("{0} has encountered a problem and needs to close.\r\nWe are sorry for the inconvienience.", appName);
            }
            else
            {
                _Description.Text = String.Format("{0} has encountered a problem. If you click Continue, {0} will ignore this error and attempt to continue. If you click Quit, {0} will close immediately.", appName);
            }

            // Replaces the designer's "AppName" placeholder, which would otherwise show verbatim.
            _ReportDescription.Text = String.Format("We have created an error report that you can send to help us improve {0}.", appName);

            // Offsets index into _Link.Text: 18 and 12 cover "error report", 35 and 10 cover
            // "screenshot". Editing that text means recomputing both ranges.
            _Link.Links.Add(18, 12, reportFilename);
            _Link.Links.Add(35, 10, screenshotFilename);

            _Message.Text = message;
        }

        /// <summary>
        /// Modal; blocks until Continue closes the dialog or Quit exits the application.
        /// </summary>
        public static void Show(string appName, string message, string reportFilename, string screenshotFilename, bool isTerminating)
        {
            ExceptionDialog dialog = new ExceptionDialog(appName, message, reportFilename, screenshotFilename, isTerminating);
            // Show returns only after Continue calls Close, because ShowDialog runs its own
            // message loop until then.
            dialog.ShowDialog();
        }

        private void _ContinueButton_Click(object sender, System.EventArgs e)
        {
            // Closing ends the ShowDialog loop in Show, so control returns to the code that
            // reported the error.
            Close();
        }

        /// <summary>
        /// Quit is both AcceptButton and CancelButton, so Enter and Escape also end the
        /// application.
        /// </summary>
        private void _QuitButton_Click(object sender, System.EventArgs e)
        {
            // The button's DialogResult of Cancel would also close the modal dialog, but
            // Application.Exit goes further and shuts down every message loop.
            Application.Exit();
        }

        private void _Link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The cast holds because the constructor stores only string paths as LinkData.
            string filename = (string)e.Link.LinkData;
            // On .NET 9, Process.Start(string) does not go through the shell, so a document path
            // throws here. Explorer's /select switch then opens the containing folder with the
            // file highlighted.
            try
            {
                // If the filename refers to an application, just Open it up.
                Process.Start(filename);
            }
            catch (Exception)
            {
                // otherwise, give it to explorer to open with an associated application.
                Process.Start("explorer.exe", "/select, " + filename);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so the null check is what keeps this
            // from throwing.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            _QuitButton = new System.Windows.Forms.Button();
            _ContinueButton = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            _ReportDescription = new System.Windows.Forms.Label();
            _Link = new System.Windows.Forms.LinkLabel();
            panel1 = new System.Windows.Forms.Panel();
            _Message = new System.Windows.Forms.Label();
            _Description = new System.Windows.Forms.Label();
            _Icon = new System.Windows.Forms.PictureBox();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_Icon).BeginInit();
            SuspendLayout();
            // 
            // _QuitButton
            // 
            _QuitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _QuitButton.Location = new System.Drawing.Point(400, 163);
            _QuitButton.Name = "_QuitButton";
            _QuitButton.Size = new System.Drawing.Size(75, 23);
            _QuitButton.TabIndex = 3;
            _QuitButton.Text = "Quit";
            _QuitButton.UseVisualStyleBackColor = true;
            _QuitButton.Click += new System.EventHandler(_QuitButton_Click);
            // 
            // _ContinueButton
            // 
            _ContinueButton.Location = new System.Drawing.Point(310, 163);
            _ContinueButton.Name = "_ContinueButton";
            _ContinueButton.Size = new System.Drawing.Size(75, 23);
            _ContinueButton.TabIndex = 4;
            _ContinueButton.Text = "Continue";
            _ContinueButton.UseVisualStyleBackColor = true;
            _ContinueButton.Click += new System.EventHandler(_ContinueButton_Click);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label1.Location = new System.Drawing.Point(9, 102);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(216, 13);
            label1.TabIndex = 5;
            label1.Text = "Please tell Gardezo about this problem.";
            // 
            // _ReportDescription
            // 
            _ReportDescription.AutoSize = true;
            _ReportDescription.Location = new System.Drawing.Point(9, 118);
            _ReportDescription.Name = "_ReportDescription";
            _ReportDescription.Size = new System.Drawing.Size(389, 13);
            _ReportDescription.TabIndex = 6;
            _ReportDescription.Text = "We have created an error report that you can send to help us improve AppName.";
            // 
            // _Link
            // 
            _Link.AutoSize = true;
            _Link.Location = new System.Drawing.Point(12, 142);
            _Link.Name = "_Link";
            _Link.Size = new System.Drawing.Size(218, 13);
            _Link.TabIndex = 7;
            _Link.TabStop = true;
            _Link.Text = "Click to view the error report and screenshot.";
            _Link.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(_Link_LinkClicked);
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.White;
            panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            panel1.Controls.Add(_Icon);
            panel1.Controls.Add(_Message);
            panel1.Controls.Add(_Description);
            panel1.Location = new System.Drawing.Point(-11, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(511, 87);
            panel1.TabIndex = 11;
            // 
            // _Message
            // 
            _Message.AutoEllipsis = true;
            _Message.Location = new System.Drawing.Point(92, 62);
            _Message.Name = "_Message";
            _Message.Size = new System.Drawing.Size(399, 15);
            _Message.TabIndex = 12;
            _Message.Text = "Exception Message";
            // 
            // _Description
            // 
            _Description.Location = new System.Drawing.Point(92, 12);
            _Description.Name = "_Description";
            _Description.Size = new System.Drawing.Size(399, 43);
            _Description.TabIndex = 11;
            _Description.Text = "AppName has encountered a problem. If you click continue, AppName will ignore this error and attempt to continue. If you click Quit, AppName will close immediately.";
            // 
            // _Icon
            // 
            _Icon.Image = Properties.Resources.bomb;
            _Icon.Location = new System.Drawing.Point(21, 10);
            _Icon.Name = "_Icon";
            _Icon.Size = new System.Drawing.Size(65, 67);
            _Icon.TabIndex = 10;
            _Icon.TabStop = false;
            // 
            // ExceptionDialog
            // 
            AcceptButton = _QuitButton;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = _QuitButton;
            ClientSize = new System.Drawing.Size(487, 198);
            ControlBox = false;
            Controls.Add(panel1);
            Controls.Add(_Link);
            Controls.Add(_ReportDescription);
            Controls.Add(label1);
            Controls.Add(_ContinueButton);
            Controls.Add(_QuitButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ExceptionDialog";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            Text = "ExceptionDialog";
            panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_Icon).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }
        #endregion
    }
}
