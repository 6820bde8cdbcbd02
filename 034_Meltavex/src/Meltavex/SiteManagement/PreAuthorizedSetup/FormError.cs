using System;
using System.Windows.Forms;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;

namespace Meltavex.SiteManagement.PreAuthorizedSetup {
    /// <summary>
    /// Modal dialog for a failed setup step: the message, the exception details and where the log
    /// is. The error is written to the log when the dialog is created.
    /// </summary>
    public class FormError : Form {
        private readonly Options _options;

        private Panel panel1;
        private Label lblMessage;
        private Label lblDetails;
        private TextBox txtDetails;
        private Label lblLogHint;
        private Button btnOk;

        public FormError(Form owner, Options options, string message, Exception ex) {
            this._options = options;
            this.InitializeComponent();
            this.Owner = owner;
            this.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

            Logging.Default.Error(message, ex);

            this.Text = string.IsNullOrWhiteSpace(this._options?.ProductName)
                            ? "Installation Error"
                            : $"{ProductNames.GetMarketingName(this._options.ProductName)} Installation Error";
            this.lblMessage.Text = message;
            this.txtDetails.Text = ex?.ToString() ?? string.Empty;
            this.lblLogHint.Text = $"Details were written to the log: {Program.LogFilePath}";
        }

        private void BtnOk_Click(object sender, EventArgs e) {
            this.Close();
        }

        private void InitializeComponent() {
            this.panel1 = new Panel();
            this.lblMessage = new Label();
            this.lblDetails = new Label();
            this.txtDetails = new TextBox();
            this.lblLogHint = new Label();
            this.btnOk = new Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();

            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.lblMessage);
            this.panel1.Controls.Add(this.lblDetails);
            this.panel1.Controls.Add(this.txtDetails);
            this.panel1.Controls.Add(this.lblLogHint);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(466, 288);
            this.panel1.TabIndex = 0;

            this.lblMessage.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblMessage.ForeColor = System.Drawing.Color.Red;
            this.lblMessage.Location = new System.Drawing.Point(13, 13);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(440, 80);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "This error message is built at runtime";

            this.lblDetails.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblDetails.Location = new System.Drawing.Point(13, 100);
            this.lblDetails.Name = "lblDetails";
            this.lblDetails.Size = new System.Drawing.Size(440, 13);
            this.lblDetails.TabIndex = 1;
            this.lblDetails.Text = "Details:";

            this.txtDetails.Font = new System.Drawing.Font("Verdana", 7F);
            this.txtDetails.Location = new System.Drawing.Point(13, 118);
            this.txtDetails.Multiline = true;
            this.txtDetails.Name = "txtDetails";
            this.txtDetails.ReadOnly = true;
            this.txtDetails.ScrollBars = ScrollBars.Both;
            this.txtDetails.Size = new System.Drawing.Size(440, 130);
            this.txtDetails.TabIndex = 2;
            this.txtDetails.WordWrap = false;

            this.lblLogHint.Font = new System.Drawing.Font("Verdana", 7F);
            this.lblLogHint.Location = new System.Drawing.Point(13, 255);
            this.lblLogHint.Name = "lblLogHint";
            this.lblLogHint.Size = new System.Drawing.Size(440, 26);
            this.lblLogHint.TabIndex = 3;
            this.lblLogHint.Text = "Details were written to the log.";

            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.FlatStyle = FlatStyle.Flat;
            this.btnOk.ForeColor = System.Drawing.Color.White;
            this.btnOk.Location = new System.Drawing.Point(403, 310);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.BtnOk_Click);

            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(0, 147, 201);
            this.CancelButton = this.btnOk;
            this.ClientSize = new System.Drawing.Size(490, 345);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Verdana", 8.25F);
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormError";
            this.ShowInTaskbar = false;
            this.Text = "Installation Error";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
