namespace Meltavex.SiteManagement.PreAuthorizedSetup.UserControls
{
    partial class ProgressSteps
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressSteps));
            this.panelTop = new System.Windows.Forms.Panel();
            this.lblStepX = new System.Windows.Forms.Label();
            this.pbxLine = new System.Windows.Forms.PictureBox();
            this.pbxDotFilled = new System.Windows.Forms.PictureBox();
            this.pbxDotEmpty = new System.Windows.Forms.PictureBox();
            this.panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbxLine)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxDotFilled)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxDotEmpty)).BeginInit();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTop.Controls.Add(this.lblStepX);
            this.panelTop.Controls.Add(this.pbxLine);
            this.panelTop.Controls.Add(this.pbxDotFilled);
            this.panelTop.Controls.Add(this.pbxDotEmpty);
            this.panelTop.ForeColor = System.Drawing.Color.White;
            this.panelTop.Location = new System.Drawing.Point(3, 3);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(775, 57);
            this.panelTop.TabIndex = 4;
            // 
            // lblStepX
            // 
            this.lblStepX.Location = new System.Drawing.Point(43, 33);
            this.lblStepX.Name = "lblStepX";
            this.lblStepX.Size = new System.Drawing.Size(45, 13);
            this.lblStepX.TabIndex = 3;
            this.lblStepX.Text = "Step 1";
            this.lblStepX.Visible = false;
            // 
            // pbxLine
            // 
            this.pbxLine.Image = ((System.Drawing.Image)(resources.GetObject("pbxLine.Image")));
            this.pbxLine.Location = new System.Drawing.Point(73, 20);
            this.pbxLine.Name = "pbxLine";
            this.pbxLine.Size = new System.Drawing.Size(148, 3);
            this.pbxLine.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbxLine.TabIndex = 2;
            this.pbxLine.TabStop = false;
            this.pbxLine.Visible = false;
            // 
            // pbxDotFilled
            // 
            this.pbxDotFilled.Image = ((System.Drawing.Image)(resources.GetObject("pbxDotFilled.Image")));
            this.pbxDotFilled.Location = new System.Drawing.Point(56, 13);
            this.pbxDotFilled.Name = "pbxDotFilled";
            this.pbxDotFilled.Size = new System.Drawing.Size(17, 17);
            this.pbxDotFilled.TabIndex = 1;
            this.pbxDotFilled.TabStop = false;
            this.pbxDotFilled.Visible = false;
            // 
            // pbxDotEmpty
            // 
            this.pbxDotEmpty.Image = ((System.Drawing.Image)(resources.GetObject("pbxDotEmpty.Image")));
            this.pbxDotEmpty.Location = new System.Drawing.Point(204, 13);
            this.pbxDotEmpty.Name = "pbxDotEmpty";
            this.pbxDotEmpty.Size = new System.Drawing.Size(17, 17);
            this.pbxDotEmpty.TabIndex = 0;
            this.pbxDotEmpty.TabStop = false;
            this.pbxDotEmpty.Visible = false;
            // 
            // ProgressSteps
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelTop);
            this.Name = "ProgressSteps";
            this.Size = new System.Drawing.Size(900, 64);
            this.panelTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbxLine)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxDotFilled)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxDotEmpty)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Label lblStepX;
        private System.Windows.Forms.PictureBox pbxLine;
        private System.Windows.Forms.PictureBox pbxDotFilled;
        private System.Windows.Forms.PictureBox pbxDotEmpty;
    }
}
