using System;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Windows.Forms;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using Meltavex.SiteManagement.PreAuthorizedSetup.StaticClasses;

namespace Meltavex.SiteManagement.PreAuthorizedSetup {
    /// <summary>
    /// Step 2: choose the default printer and the number of copies, stored in
    /// HKLM\Software\Meltavex\Default Printer.
    /// </summary>
    public class FormPrinterConfiguration : Form {
        private readonly Form _frmX;
        private readonly Options _options;

        private IContainer components;
        private Panel panel1;
        private Label label1;
        private Label lblPrinter;
        private ComboBox cmbPrinters;
        private Label lblNoPrinters;
        private Label lblCopies;
        private NumericUpDown numCopies;
        private Button btnNext;
        private Button btnCancel;
        private UserControls.ProgressSteps progressSteps;

        public FormPrinterConfiguration(Form frmX, Options options) {
            this._frmX = frmX;
            this._options = options;
            this.InitializeComponent();
        }

        private void FormPrinterConfiguration_Load(object sender, EventArgs e) {
            this.progressSteps.ShowProgressDots(Steps.CurrentStep);
            this._frmX?.Hide();
            if (string.IsNullOrWhiteSpace(this._options?.ProductName) == false)
                this.Text = $"{ProductNames.GetMarketingName(this._options.ProductName)} Installation";
            this.ShowInstalledPrinters();
        }

        private void ShowInstalledPrinters() {
            this.cmbPrinters.Items.Clear();
            foreach (string printer in PrinterSettings.InstalledPrinters) {
                this.cmbPrinters.Items.Add(printer);
            }

            // The stored choice is shown first, else the machine's default printer.
            string printerName = PreAuthorizedSetupSettings.DefaultPrinterName;
            if (string.IsNullOrWhiteSpace(printerName) || !this.cmbPrinters.Items.Contains(printerName))
                printerName = new PrinterSettings().PrinterName;
            if (this.cmbPrinters.Items.Contains(printerName))
                this.cmbPrinters.SelectedItem = printerName;
            else if (this.cmbPrinters.Items.Count > 0)
                this.cmbPrinters.SelectedIndex = 0;

            this.lblNoPrinters.Visible = this.cmbPrinters.Items.Count == 0;

            // 0 stands for unset.
            int numberOfCopies = PreAuthorizedSetupSettings.PrinterNumberOfCopies;
            this.numCopies.Value = Math.Max(this.numCopies.Minimum, Math.Min(this.numCopies.Maximum, numberOfCopies == 0 ? 1 : numberOfCopies));
        }

        private void BtnNext_Click(object sender, EventArgs e) {
            try {
                if (this.cmbPrinters.SelectedItem != null)
                    PreAuthorizedSetupSettings.DefaultPrinterName = this.cmbPrinters.SelectedItem.ToString();
                PreAuthorizedSetupSettings.PrinterNumberOfCopies = (int)this.numCopies.Value;
                Logging.Default.Verbose($"Default printer set to '{PreAuthorizedSetupSettings.DefaultPrinterName}' with {PreAuthorizedSetupSettings.PrinterNumberOfCopies} copies");
            } catch (Exception ex) {
                new FormError(this, this._options, "Printer configuration failed: " + ex.Message, ex).ShowDialog();
                return;
            }

            // Steps 3 and 4 are not part of this setup, so the wizard ends once the choice is saved.
            Steps.CurrentStep++;
            Application.Exit();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.panel1 = new Panel();
            this.label1 = new Label();
            this.lblPrinter = new Label();
            this.cmbPrinters = new ComboBox();
            this.lblNoPrinters = new Label();
            this.lblCopies = new Label();
            this.numCopies = new NumericUpDown();
            this.btnNext = new Button();
            this.btnCancel = new Button();
            this.progressSteps = new UserControls.ProgressSteps();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)this.numCopies).BeginInit();
            this.SuspendLayout();

            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.lblPrinter);
            this.panel1.Controls.Add(this.cmbPrinters);
            this.panel1.Controls.Add(this.lblNoPrinters);
            this.panel1.Controls.Add(this.lblCopies);
            this.panel1.Controls.Add(this.numCopies);
            this.panel1.Location = new System.Drawing.Point(12, 75);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(566, 403);
            this.panel1.TabIndex = 0;

            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label1.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(3, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(560, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Select the default printer and the number of copies to print:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            this.lblPrinter.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblPrinter.Location = new System.Drawing.Point(13, 80);
            this.lblPrinter.Name = "lblPrinter";
            this.lblPrinter.Size = new System.Drawing.Size(163, 13);
            this.lblPrinter.TabIndex = 1;
            this.lblPrinter.Text = "Default Printer:";

            this.cmbPrinters.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbPrinters.FormattingEnabled = true;
            this.cmbPrinters.Location = new System.Drawing.Point(182, 77);
            this.cmbPrinters.Name = "cmbPrinters";
            this.cmbPrinters.Size = new System.Drawing.Size(370, 21);
            this.cmbPrinters.TabIndex = 2;

            this.lblNoPrinters.Font = new System.Drawing.Font("Verdana", 7F);
            this.lblNoPrinters.ForeColor = System.Drawing.Color.Red;
            this.lblNoPrinters.Location = new System.Drawing.Point(182, 104);
            this.lblNoPrinters.Name = "lblNoPrinters";
            this.lblNoPrinters.Size = new System.Drawing.Size(370, 13);
            this.lblNoPrinters.TabIndex = 3;
            this.lblNoPrinters.Text = "No printers found";
            this.lblNoPrinters.Visible = false;

            this.lblCopies.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblCopies.Location = new System.Drawing.Point(13, 135);
            this.lblCopies.Name = "lblCopies";
            this.lblCopies.Size = new System.Drawing.Size(163, 13);
            this.lblCopies.TabIndex = 4;
            this.lblCopies.Text = "Number of Copies:";

            this.numCopies.Location = new System.Drawing.Point(182, 132);
            this.numCopies.Maximum = new decimal(new int[] { 99, 0, 0, 0 });
            this.numCopies.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numCopies.Name = "numCopies";
            this.numCopies.Size = new System.Drawing.Size(54, 20);
            this.numCopies.TabIndex = 5;
            this.numCopies.Value = new decimal(new int[] { 1, 0, 0, 0 });

            this.btnNext.FlatStyle = FlatStyle.Flat;
            this.btnNext.ForeColor = System.Drawing.Color.White;
            this.btnNext.Location = new System.Drawing.Point(503, 493);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(75, 23);
            this.btnNext.TabIndex = 1;
            this.btnNext.Text = "Next";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new EventHandler(this.BtnNext_Click);

            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Location = new System.Drawing.Point(422, 493);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(FormStep1.BtnCancel_Click);

            this.progressSteps.Dock = DockStyle.Top;
            this.progressSteps.Location = new System.Drawing.Point(0, 0);
            this.progressSteps.Name = "progressSteps";
            this.progressSteps.Size = new System.Drawing.Size(590, 57);
            this.progressSteps.TabIndex = 4;

            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(0, 147, 201);
            this.ClientSize = new System.Drawing.Size(590, 528);
            this.Controls.Add(this.progressSteps);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Verdana", 8.25F);
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(606, 513);
            this.Name = "FormPrinterConfiguration";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Printer Configuration";
            this.FormClosing += new FormClosingEventHandler(FormStep1.FormStep1_FormClosing);
            this.Load += new EventHandler(this.FormPrinterConfiguration_Load);
            this.panel1.ResumeLayout(false);
            ((ISupportInitialize)this.numCopies).EndInit();
            this.ResumeLayout(false);
        }
    }
}
