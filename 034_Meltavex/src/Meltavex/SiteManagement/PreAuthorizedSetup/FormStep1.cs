/*
 * Runs the first step of a four-step installer wizard, where the user picks an install drive and
 * the activation key is resolved. On load it works out the product and minimum free space from the
 * key, then lists fixed and network drives on a background task. UpdateDriveInfo enables Next only
 * when the chosen drive has more than the minimum free space; a three-second timer keeps
 * re-running this check. Next authorizes the machine against the remote installation store and
 * records the install path. If that succeeds, it opens the printer-configuration step; if it
 * fails, it shows an error and stays on this step.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Meltavex.Common.Configuration;
using Meltavex.Common.Installation;
using Meltavex.Common.Interfaces;
using Meltavex.Remote.Client;
using Meltavex.SiteManagement.PreAuthorizedSetup.Extensions;
using Meltavex.SiteManagement.PreAuthorizedSetup.StaticClasses;

namespace Meltavex.SiteManagement.PreAuthorizedSetup {
    public class FormStep1 : Form {
        /// <summary>
        /// Used as both the first delay and the repeat period of the drive refresh timer, so the
        /// first refresh comes three seconds after construction.
        /// </summary>
        private static readonly TimeSpan UpdateDriveInfoInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The previous wizard form, hidden when this one loads; it may be null when the
        /// single-argument constructor is used.
        /// </summary>
        private readonly Form _frmX;
        /// <summary>
        /// Shared with later steps and changed here: GetLatestInstallationInfo writes ProductName,
        /// and writes MinFreeSpaceBytes when it has no value yet.
        /// </summary>
        private readonly Options _options;
        /// <summary>
        /// Fires on a thread-pool thread rather than the UI thread; it is disposed only after Next
        /// succeeds, so the periodic refresh keeps running while the user stays on this step.
        /// </summary>
        private readonly System.Threading.Timer _updateDriveInfoTimer;

        private IContainer components;
        private Panel panel1;
        private Label label1;
        private ComboBox cmbDrives;
        private Label label3;
        private Label label2;
        private Button btnNext;
        private Button btnCancel;
        private UserControls.ProgressSteps progressSteps;
        private Label lblSelectedDrive_info;
        private Label lblAuthKey;
        private TextBox txtAuthKey;
        private Label lblFreeSpaceError;
        private PictureBox pbCrypto;
        private Panel panelCrypto;
        private Panel panelCovid;
        private PictureBox pbCovid;
        private Label lblMinimumDriveSpace;

        public FormStep1(Options options)
            : this(null, options) {
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // Adds an extended window style bit to the creation parameters before the window
                // handle is created.
                cp.ExStyle |= 0x02000000;
                return cp;
            }
        }

        public FormStep1(Form frmX, Options options) {
            this._frmX = frmX;
            this._options = options;
            // The timer starts before InitializeComponent; a tick before then would still be three
            // seconds away, so the controls exist by the first refresh.
            this._updateDriveInfoTimer = new System.Threading.Timer(this.OnDriveUpdateTimerElapsed, null, UpdateDriveInfoInterval, UpdateDriveInfoInterval);
            this.InitializeComponent();
            // Both panels are moved to the same spot, overriding the designer positions;
            // ShowActivationKeyPrompt then makes exactly one of them visible.
            this.panelCovid.Location = new System.Drawing.Point(0, 40);
            this.panelCrypto.Location = new System.Drawing.Point(0, 40);
            // Steps is static state shared by the wizard; BtnNext_Click increments CurrentStep
            // before opening the next form.
            Steps.NumberOfSteps = 4;
            Steps.CurrentStep = 1;
        }

        private void FormStep1_Load(object sender, EventArgs e) {
            this.progressSteps.ShowProgressDots(Steps.CurrentStep);
            this._frmX?.Hide();
            // This must run before the label below is set: it may fill in MinFreeSpaceBytes from
            // the product name. If it fails, it shows an error dialog, and the label then falls
            // back to 35 GiB (37,580,963,840 bytes).
            this.ShowActivationKeyPrompt();
            this.ShowAvailableDrivesAsync();
            this.lblMinimumDriveSpace.Text = $"Minimum Space Required: {this._options.MinFreeSpaceBytes.GetValueOrDefault(35L * 1024 * 1024 * 1024).ToReadableSize()}";
        }

        /// <summary>
        /// Only Network and Fixed drives are listed, so removable and optical drives are never
        /// offered. Errors, both for a single drive and for the whole pass, are swallowed.
        /// </summary>
        private void ShowAvailableDrivesAsync() {
            Task.Run(() =>
                     {
                         this.cmbDrives.InvokeIfRequired(
                                                         () =>
                                                             {
                                                                 try {
                                                                     this.cmbDrives.Items.Clear();
                                                                     DriveInfo firstDrive = null;
                                                                     DriveInfo[] driveInfo = DriveInfo.GetDrives();
                                                                     foreach (DriveInfo drive in driveInfo) {
                                                                         if (drive.DriveType == DriveType.Network
                                                                             || drive.DriveType
                                                                             == DriveType.Fixed) {
                                                                             try {
                                                                                 this.cmbDrives.Items.Add(drive.Name);
                                                                                 if (firstDrive == null) firstDrive = drive;
                                                                             } catch {
                                                                             }
                                                                         }
                                                                     }

                                                                     // With no matching drive the box stays empty, and
                                                                     // UpdateDriveInfo then reports that no drives were
                                                                     // found and disables Next.
                                                                     if (firstDrive != null) this.cmbDrives.Text = firstDrive.Name;
                                                                     this.UpdateDriveInfo();
                                                                 } catch {
                                                                 }
                                                             });
                     });
        }

        private void CmbDrives_SelectedIndexChanged(object sender, EventArgs e) {
            this.UpdateDriveInfoAsync();
        }

        /// <summary>
        /// Called by both the selection change and the timer; any exception during the refresh is
        /// dropped.
        /// </summary>
        private void UpdateDriveInfoAsync() {
            Task.Run(() => this.cmbDrives.InvokeIfRequired(()=> {
                            try {
                                this.UpdateDriveInfo();
                            } catch {
                            }
                        }));
        }

        /// <summary>
        /// Keeps the rule that Next is enabled only when a drive is chosen and its free space is
        /// strictly greater than the minimum. The chosen text is stored in Steps.SelectedDrive for
        /// later steps.
        /// </summary>
        private void UpdateDriveInfo() {
            Steps.SelectedDrive = this.cmbDrives.Text;
            if (string.IsNullOrWhiteSpace(Steps.SelectedDrive)) {
                this.lblFreeSpaceError.Text = "No internal or network drives found";
                this.lblFreeSpaceError.Visible = true;
                this.btnNext.Enabled = false;
                return;
            }

            // Only the first character of the selection is used, so a name such as "C:\" becomes
            // "C".
            DriveInfo driveInfo = new DriveInfo(Steps.SelectedDrive.First().ToString());
            this.lblSelectedDrive_info.Text = $"Free Space Available: {driveInfo.AvailableFreeSpace.ToReadableSize()}";

            long minFreeSpace = this._options.MinFreeSpaceBytes ?? 35L * 1024 * 1024 * 1024;
            // The comparison is <=, so a drive with exactly 35 GiB free under the default minimum
            // still blocks Next.
            if (driveInfo.AvailableFreeSpace <= minFreeSpace) {
                this.lblFreeSpaceError.Text =
                    $"Not enough space in {driveInfo.Name}... please select a drive with a minimum of {minFreeSpace.ToReadableSize()}";
                this.lblFreeSpaceError.Visible = true;
                this.btnNext.Enabled = false;
            } else {
                this.lblFreeSpaceError.Visible = false;
                this.btnNext.Enabled = true;
            }
        }

        /// <summary>
        /// The source is chosen in order: text typed into the box, then the key from the options,
        /// then the last valid key saved in settings.
        /// </summary>
        private string PreAuthKey {
            get {
                if (string.IsNullOrWhiteSpace(this.txtAuthKey.Text) == false) return this.txtAuthKey.Text;
                if (string.IsNullOrWhiteSpace(this._options.PreAuthorizedKey) == false) return this._options.PreAuthorizedKey;
                return PreAuthorizedSetupSettings.LastValidActivationKey;
            }
        }

        /// <summary>
        /// The resolved key is written back into the text box. An empty key, or one equal to the
        /// last valid key, gets a fixed default product and the stored site code without parsing.
        /// Any other key is parsed by ExtractInstallationInfo.
        /// </summary>
        private InstallationLUT GetLatestInstallationInfo() {
            string preAuthKey = this.PreAuthKey;
            this.txtAuthKey.Text = preAuthKey;
            if (string.IsNullOrWhiteSpace(preAuthKey) || (preAuthKey == PreAuthorizedSetupSettings.LastValidActivationKey)) {
                this._options.ProductName = "ImageShare Client";
                if (!this._options.MinFreeSpaceBytes.HasValue)
                    this._options.MinFreeSpaceBytes = 35L * 1024 * 1024 * 1024;
                return new InstallationLUT {
                                            ActivationKey = preAuthKey,
                                            SiteCode = PreAuthorizedSetupSettings.SiteCode,
                                            ProductName = "ImageShare Client", 
                                            ConfigureDefaultPrinter = true
                                           };
            }

            InstallationLUT info = PreAuthorizedSetupSettings.ExtractInstallationInfo(preAuthKey);
            this._options.ProductName = info.ProductName;
            // A minimum set earlier in the options is kept. Otherwise the product name chosen
            // above gives 2 GiB (2,147,483,648 bytes) for one product, and 35 GiB for all others.
            if (!this._options.MinFreeSpaceBytes.HasValue) {
                this._options.MinFreeSpaceBytes = this._options.ProductName == "COVID-19 AI Client"
                                                      ? (2L * 1024 * 1024 * 1024)
                                                      : 35L * 1024 * 1024 * 1024;
            }

            // This throws only when the machine already has a real site code (not blank and not
            // "NR-Undefined") and the key's site differs from it, ignoring case; a machine cannot
            // be moved to another site here.
            if (string.IsNullOrWhiteSpace(PreAuthorizedSetupSettings.SiteCode) == false
                && PreAuthorizedSetupSettings.SiteCode.Equals("NR-Undefined") == false
                && info.SiteCode.Equals(PreAuthorizedSetupSettings.SiteCode, StringComparison.InvariantCultureIgnoreCase) == false)
                throw new Exception($"Cannot install {info.ProductName} product for site {info.SiteCode}{Environment.NewLine}"
                                    +
                                    $"Machine is already part of site {PreAuthorizedSetupSettings.SiteCode}");
            return info;
        }

        /// <summary>
        /// On failure, the error dialog is shown and the title and panel choice are left as they
        /// are.
        /// </summary>
        private void ShowActivationKeyPrompt() {
            try {
                this.GetLatestInstallationInfo();
            } catch (Exception ex) {
                new FormError(this, this._options, "Failed to get installation information: " + ex.Message, ex).ShowDialog();
                return;
            }

            this.Text = $"{ProductNames.GetMarketingName(this._options.ProductName)} Installation";
            this.panelCovid.Visible = this._options.ProductName == "COVID-19 AI Client";
            this.panelCrypto.Visible = this.panelCovid.Visible == false;
        }

        /// <summary>
        /// The key is skipped when it is non-empty and already in the comma-separated list of keys
        /// this machine has used. Any other key, including an empty one, is sent to the remote
        /// store.
        /// </summary>
        private void AuthorizeMachine(string activationKey) {
            try {
                bool isKnownKey = PreAuthorizedSetupSettings.ActivationKeys.Split(',').Contains(activationKey);
                if (string.IsNullOrWhiteSpace(activationKey) == false
                    && isKnownKey)
                    return;

                IInstallationStore installationStore = RemotingHelper.GetRemoteObject<IInstallationStore>(
                                                                                                          "InstallationStore",
                                                                                                          PreAuthorizedSetupSettings.Address,
                                                                                                          PreAuthorizedSetupSettings.Port);
                MachineInfo machineInfo = MachineInfo.GetInfo();

                TelbevexPostAuthInstallInfo telbevexInstallInfo = installationStore.Authorize(machineInfo,
                    activationKey);
                // The returned site code is stored in two settings stores; after that,
                // GetLatestInstallationInfo rejects keys for any other site.
                PreAuthorizedSetupSettings.SiteCode = telbevexInstallInfo.SiteCode;
                CompanySettings.SiteCode = telbevexInstallInfo.SiteCode;

                // Appends the key with a comma separator, so a later call with the same key
                // returns early.
                if (string.IsNullOrWhiteSpace(PreAuthorizedSetupSettings.ActivationKeys))
                    PreAuthorizedSetupSettings.ActivationKeys = activationKey;
                else
                    PreAuthorizedSetupSettings.ActivationKeys = string.Join(
                                                                            (',').ToString(),
                                                                            PreAuthorizedSetupSettings.ActivationKeys,
                                                                            activationKey);
            } catch (Exception ex) {
                // A rejected key is rethrown with a plain message, which is then shown in the Next
                // error dialog.
                if (ex is Meltavex.Security.Exceptions.InvalidPasswordException)
                    throw new Exception("Invalid activation key", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; the work goes through UpdateDriveInfoAsync, which hands it
        /// to the combo box's InvokeIfRequired.
        /// </summary>
        private void OnDriveUpdateTimerElapsed(object sender) {
            this.UpdateDriveInfoAsync();
        }

        private void BtnNext_Click(object sender, EventArgs e) {
            try {

                // The free-space check is repeated synchronously, since the disk may have changed
                // after the last timer tick.
                this.UpdateDriveInfo();
                if (this.btnNext.Enabled == false) return;

                InstallationLUT info = this.GetLatestInstallationInfo();
                this.AuthorizeMachine(info?.ActivationKey);

                PreAuthorizedSetupSettings.UpdateProductInstallPath(info?.ProductName);

                // The refresh is stopped only on success; after a failure it keeps running while
                // the user corrects the key or drive.
                this._updateDriveInfoTimer.Dispose();
            } catch (Exception ex) {
                new FormError(this, this._options, "Installation Failed: " + ex.Message, ex).ShowDialog();
                return;
            }

            // This form is passed to the next step as its previous form.
            Steps.CurrentStep++;
            new FormPrinterConfiguration(this, this._options).Show();
        }

        /// <summary>
        /// Static so that other forms can reuse it as a handler.
        /// </summary>
        internal static void BtnCancel_Click(object sender, EventArgs e) {
            Application.Exit();
        }

        internal static void FormStep1_FormClosing(object sender, FormClosingEventArgs e) {
            // Application.Exit closes every form again; Mono re-enters it from here without end.
            if (e.CloseReason != CloseReason.ApplicationExitCall) Application.Exit();
        }

        /// <summary>
        /// Only designer components are disposed here; the drive timer is not part of components.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The title text and the free-space label text set here are placeholders;
        /// ShowActivationKeyPrompt and UpdateDriveInfo replace them at runtime.
        /// </summary>
        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormStep1));
            this.panel1 = new Panel();
            this.lblMinimumDriveSpace = new Label();
            this.panelCovid = new Panel();
            this.pbCovid = new PictureBox();
            this.panelCrypto = new Panel();
            this.pbCrypto = new PictureBox();
            this.lblAuthKey = new Label();
            this.txtAuthKey = new TextBox();
            this.lblFreeSpaceError = new Label();
            this.lblSelectedDrive_info = new Label();
            this.cmbDrives = new ComboBox();
            this.label3 = new Label();
            this.label2 = new Label();
            this.label1 = new Label();
            this.btnNext = new Button();
            this.btnCancel = new Button();
            this.progressSteps = new UserControls.ProgressSteps();
            this.panel1.SuspendLayout();
            this.panelCovid.SuspendLayout();
            ((ISupportInitialize)this.pbCovid).BeginInit();
            this.panelCrypto.SuspendLayout();
            ((ISupportInitialize)this.pbCrypto).BeginInit();
            this.SuspendLayout();

            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.lblMinimumDriveSpace);
            this.panel1.Controls.Add(this.panelCovid);
            this.panel1.Controls.Add(this.panelCrypto);
            this.panel1.Controls.Add(this.lblFreeSpaceError);
            this.panel1.Controls.Add(this.lblSelectedDrive_info);
            this.panel1.Controls.Add(this.cmbDrives);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(12, 75);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(566, 403);
            this.panel1.TabIndex = 0;

            this.lblMinimumDriveSpace.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblMinimumDriveSpace.Location = new System.Drawing.Point(13, 315);
            this.lblMinimumDriveSpace.Name = "lblMinimumDriveSpace";
            this.lblMinimumDriveSpace.Size = new System.Drawing.Size(290, 13);
            this.lblMinimumDriveSpace.TabIndex = 30;
            this.lblMinimumDriveSpace.Text = "Minimum Space Required:";
            this.lblMinimumDriveSpace.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.panelCovid.Controls.Add(this.pbCovid);
            this.panelCovid.Location = new System.Drawing.Point(59, 3);
            this.panelCovid.Name = "panelCovid";
            this.panelCovid.Size = new System.Drawing.Size(566, 265);
            this.panelCovid.TabIndex = 29;

            this.pbCovid.Image = (System.Drawing.Image)resources.GetObject("pbCovid.Image");
            this.pbCovid.ImageLocation = "";
            this.pbCovid.Location = new System.Drawing.Point(106, 10);
            this.pbCovid.Name = "pbCovid";
            this.pbCovid.Size = new System.Drawing.Size(354, 245);
            this.pbCovid.TabIndex = 2;
            this.pbCovid.TabStop = false;

            this.panelCrypto.Controls.Add(this.pbCrypto);
            this.panelCrypto.Controls.Add(this.lblAuthKey);
            this.panelCrypto.Controls.Add(this.txtAuthKey);
            this.panelCrypto.Location = new System.Drawing.Point(0, 40);
            this.panelCrypto.Name = "panelCrypto";
            this.panelCrypto.Size = new System.Drawing.Size(566, 265);
            this.panelCrypto.TabIndex = 29;

            this.pbCrypto.Image = (System.Drawing.Image)resources.GetObject("pbCrypto.Image");
            this.pbCrypto.ImageLocation = "";
            this.pbCrypto.Location = new System.Drawing.Point(136, 19);
            this.pbCrypto.Name = "pbCrypto";
            this.pbCrypto.Size = new System.Drawing.Size(295, 130);
            this.pbCrypto.TabIndex = 28;
            this.pbCrypto.TabStop = false;

            this.lblAuthKey.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblAuthKey.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblAuthKey.Location = new System.Drawing.Point(13, 186);
            this.lblAuthKey.Name = "lblAuthKey";
            this.lblAuthKey.Size = new System.Drawing.Size(163, 13);
            this.lblAuthKey.TabIndex = 26;
            this.lblAuthKey.Text = "Authorization Key:";

            this.txtAuthKey.Location = new System.Drawing.Point(182, 183);
            this.txtAuthKey.Multiline = true;
            this.txtAuthKey.Name = "txtAuthKey";
            this.txtAuthKey.ScrollBars = ScrollBars.Vertical;
            this.txtAuthKey.Size = new System.Drawing.Size(370, 61);
            this.txtAuthKey.TabIndex = 4;

            this.lblFreeSpaceError.Font = new System.Drawing.Font("Verdana", 7F);
            this.lblFreeSpaceError.ForeColor = System.Drawing.Color.Red;
            this.lblFreeSpaceError.Location = new System.Drawing.Point(13, 361);
            this.lblFreeSpaceError.Name = "lblFreeSpaceError";
            this.lblFreeSpaceError.Size = new System.Drawing.Size(539, 13);
            this.lblFreeSpaceError.TabIndex = 27;
            this.lblFreeSpaceError.Text = "This error message is built at runtime";
            this.lblFreeSpaceError.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblFreeSpaceError.Visible = false;

            this.lblSelectedDrive_info.Font = new System.Drawing.Font("Verdana", 7F);
            this.lblSelectedDrive_info.Location = new System.Drawing.Point(242, 340);
            this.lblSelectedDrive_info.Name = "lblSelectedDrive_info";
            this.lblSelectedDrive_info.Size = new System.Drawing.Size(218, 13);
            this.lblSelectedDrive_info.TabIndex = 21;
            this.lblSelectedDrive_info.Text = "Free Space Available: 1 TB";
            this.lblSelectedDrive_info.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.cmbDrives.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cmbDrives.FormattingEnabled = true;
            this.cmbDrives.Location = new System.Drawing.Point(182, 337);
            this.cmbDrives.Name = "cmbDrives";
            this.cmbDrives.Size = new System.Drawing.Size(54, 28);
            this.cmbDrives.TabIndex = 5;
            this.cmbDrives.SelectedIndexChanged += new EventHandler(this.CmbDrives_SelectedIndexChanged);

            this.label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label3.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
            this.label3.Location = new System.Drawing.Point(13, 340);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(163, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Select Drive to Install:";

            this.label2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Verdana", 6F);
            this.label2.Location = new System.Drawing.Point(5, 387);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(161, 14);
            this.label2.TabIndex = 3;
            this.label2.Text = "Partnered with Microsoft";

            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label1.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(3, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(560, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Welcome to Meltavex. You are currently installing the following software package:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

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
            this.btnCancel.Click += new EventHandler(BtnCancel_Click);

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
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(606, 513);
            this.Name = "FormStep1";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Meltavex AI COVID-19 Installation";
            this.FormClosing += new FormClosingEventHandler(FormStep1_FormClosing);
            this.Load += new EventHandler(this.FormStep1_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panelCovid.ResumeLayout(false);
            ((ISupportInitialize)this.pbCovid).EndInit();
            this.panelCrypto.ResumeLayout(false);
            this.panelCrypto.PerformLayout();
            ((ISupportInitialize)this.pbCrypto).EndInit();
            this.ResumeLayout(false);
        }
    }
}
