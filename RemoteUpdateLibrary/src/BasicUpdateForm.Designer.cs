namespace RemoteUpdateLibrary
{
    partial class BasicUpdateForm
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
            this.ProgramProgress = new System.Windows.Forms.ProgressBar();
            this.bgWorker_programing = new System.ComponentModel.BackgroundWorker();
            this.lb_Action = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ProgramProgress
            // 
            this.ProgramProgress.Location = new System.Drawing.Point(10, 35);
            this.ProgramProgress.Name = "ProgramProgress";
            this.ProgramProgress.Size = new System.Drawing.Size(277, 56);
            this.ProgramProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.ProgramProgress.TabIndex = 0;
            // 
            // bgWorker_programing
            // 
            this.bgWorker_programing.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorker_programing_DoWork);
            this.bgWorker_programing.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgWorker_programing_RunWorkerCompleted);
            // 
            // lb_Action
            // 
            this.lb_Action.AutoSize = true;
            this.lb_Action.Location = new System.Drawing.Point(12, 9);
            this.lb_Action.Name = "lb_Action";
            this.lb_Action.Size = new System.Drawing.Size(13, 13);
            this.lb_Action.TabIndex = 1;
            this.lb_Action.Text = "--";
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Enabled = false;
            this.btnClose.Location = new System.Drawing.Point(212, 110);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // BasicUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(299, 145);
            this.ControlBox = false;
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lb_Action);
            this.Controls.Add(this.ProgramProgress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "BasicUpdateForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Update Progress";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.BasicUpdateForm_Load);
            this.Shown += new System.EventHandler(this.BasicUpdateForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar ProgramProgress;
        private System.ComponentModel.BackgroundWorker bgWorker_programing;
        private System.Windows.Forms.Label lb_Action;
        private System.Windows.Forms.Button btnClose;




    }//BasicUpdateForm
}//namespace
