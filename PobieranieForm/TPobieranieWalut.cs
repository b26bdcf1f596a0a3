/*
 * Lets the user pick a date range and passes it to KursyWalutAPI.PobierzZbiorczo, with FinishJob
 * and IncProgress as callbacks, while the spinning progress control runs. An optional XML file
 * supplies translated captions and is handed to the API, and it is deleted after loading. In
 * silent mode the inputs are hidden and the download starts from the constructor. Both callbacks
 * go through Invoke, so they may be called from another thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml.Linq;
using OptProgressControl;
using Data;

namespace PobieranieForm {
    public class TPobieranieWalut : Form {

        StringBuilder error = new StringBuilder();
        private bool                Fsilent;
        private KursyWalutAPI       FKursyWalutAPI;
        private XDocument           FInitDoc;
        private Translate           FTranslation = new Translate();

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button downloadBTN;
        private System.Windows.Forms.DateTimePicker odDTP;
        private System.Windows.Forms.DateTimePicker doDTP;
        private System.Windows.Forms.Label odL;
        private System.Windows.Forms.Label doL;
        private System.Windows.Forms.Label okresL;
        private System.Windows.Forms.Button anulujBTN;
        private System.Windows.Forms.Label stanL;
        private OptProgressControl.MatrixCircularProgressControl CProgBar;

        /// <summary>
        /// InitializeComponent has to run first because InitXML writes control captions. A missing
        /// init file throws, and Program reports that in a message box.
        /// </summary>
        public TPobieranieWalut(string _init_doc_name, bool _silent_mode = false) {
            InitializeComponent();
            InitProgressBarParam();

            if (_init_doc_name != null)
                if (!InitXML(_init_doc_name))
                    throw new Exception("Initialization file doesn't exist");

            Fsilent = _silent_mode;
            if (FInitDoc != null)
                FKursyWalutAPI = new KursyWalutAPI(FInitDoc, _silent_mode);
            else
                FKursyWalutAPI = new KursyWalutAPI();

            if (Fsilent) {
                odL.Visible = false;
                odDTP.Visible = false;
                doL.Visible = false;
                doDTP.Visible = false;
                downloadBTN.Visible = false;
                anulujBTN.Visible = false;
                okresL.Visible = false;

                CProgBarOn();
                // The pickers were never shown, so they still hold their initial value, today,
                // which gives a one-day range. No progress callback is passed, so the spinner
                // stays at 0% until FinishJob runs.
                FKursyWalutAPI.PobierzZbiorczo(odDTP.Value.Date, doDTP.Value.Date, FinishJob, null, false);
            }
            else {
                odDTP.MouseWheel += new MouseEventHandler(DTP_MouseWheel);
                doDTP.MouseWheel += new MouseEventHandler(DTP_MouseWheel);

            }
        }

        /// <summary>
        /// Returns false only when the file is absent. The file is deleted right after loading, so
        /// it can be used only once.
        /// </summary>
        private bool InitXML(string _init_file) {
            if (!File.Exists(_init_file))
                return false;

            FInitDoc = XDocument.Load(_init_file);
            File.Delete(_init_file);

            FTranslation.SetTranslation(FInitDoc);
            // The title drops the last three characters of T7, so the default "Pobieranie kursów
            // walut..." becomes "Pobieranie kursów walut". A T7 shorter than three characters
            // makes Remove throw.
            this.Text = FTranslation.T7.Remove(FTranslation.T7.Length - 3);
            downloadBTN.Text = FTranslation.T11;
            anulujBTN.Text = FTranslation.T12;
            odL.Text = FTranslation.T9 + ":";
            doL.Text = FTranslation.T10 + ":";
            okresL.Text = FTranslation.T8 + ":";
            stanL.Text = FTranslation.T7;
   
            return true;
        }

        /// <summary>
        /// Turns wheel scrolling into Up or Down key presses so the focused picker steps its value;
        /// a zero delta counts as down.
        /// </summary>
        private void DTP_MouseWheel(object sender, MouseEventArgs e) {

            if (e.Delta > 0)
                SendKeys.Send("{UP}");
            else
                SendKeys.Send("{DOWN}");
        }

        private void downloadBTN_Click(object sender, EventArgs e) {

            // Value.Date is midnight of the chosen day, so today passes and only dates after today
            // are rejected.
            if (DateTime.Now < odDTP.Value.Date) {
                MessageBox.Show(FTranslation.T1,
                                FTranslation.T3,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                                );
                return;
            }

            if (DateTime.Now < doDTP.Value.Date) {
                MessageBox.Show(FTranslation.T2,
                                FTranslation.T3,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                                );
                return;
            }

            try {
                CProgBarOn();
                ControlsEnabled(false);
                FKursyWalutAPI.PobierzZbiorczo(odDTP.Value.Date, doDTP.Value.Date, FinishJob, IncProgress, true);
            }
            catch (Exception ex) {
                // Setting Fsilent makes FinishJob skip the error box and close the application.
                Fsilent = true;
                FinishJob(0);
                TError.Dump(ex);
            }
        }

        /// <summary>
        /// Only codes 0 and 2 produce a message. Any other code, and every code in silent mode,
        /// shows nothing.
        /// </summary>
        public void ErrorOccured(int _code) {

            if (Fsilent)
                return;
   
            if (_code == 0)
                MessageBox.Show(FTranslation.T4,
                                FTranslation.T3,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                                );    

            if (_code == 2)
                MessageBox.Show(FTranslation.T5,
                                FTranslation.T3,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                                );
        }

        /// <summary>
        /// Code 1 fills the spinner to 100% and shows T6, and any other code reports the error and
        /// hides the status line. The application then exits on success or in silent mode;
        /// otherwise the form stays open with its controls enabled again.
        /// </summary>
        public void FinishJob(int _code) {

            this.Invoke(new MethodInvoker(delegate {
                if (_code != 1) {
                    ErrorOccured(_code);
                    stanL.Visible = false;
                }
                else {
                    CProgBar.Value = 100;
                    CProgBar.Text = "100%";
                    CProgBar.Refresh();

                    stanL.Text = FTranslation.T6;
                }

                CProgBarOff();
                ControlsEnabled(true);

                if (Fsilent || _code == 1)
                    Application.Exit();
            }));        
        }

        /// <summary>
        /// Each call adds one percent, capped at 100. Exceptions from Invoke go to TError.Dump
        /// instead of reaching the caller.
        /// </summary>
        public void IncProgress() {
            try {
                this.Invoke(new MethodInvoker(delegate {
                    if (CProgBar.Value < 100) {
                        CProgBar.Value = CProgBar.Value + 1;
                        CProgBar.Text = CProgBar.Value.ToString() + "%";
                    }
                }));
            }
            catch (Exception e) {
                TError.Dump(e);
            }
        }

        private void InitProgressBarParam() {
            CProgBar.Visible = false;
        }

        private void ControlsEnabled(bool _stan) {
            odDTP.Enabled = _stan;
            doDTP.Enabled = _stan;
            downloadBTN.Enabled = _stan;
        }

        private void CProgBarOn() {
            CProgBar.Value = 0;
            CProgBar.Text = "0%";
            stanL.Text = FTranslation.T7;

            // With the inputs hidden, the spinner moves to a fifth of the form width and a quarter
            // of its height. The label sits to its right, centred on half the spinner width: with
            // the 50-pixel spinner and a 13-pixel label it is 25 - 6 = 19 pixels below the
            // spinner's top.
            if (Fsilent) {
                CProgBar.Location = new Point(this.Width / 5, this.Height / 4);
                stanL.Location = new Point(CProgBar.Location.X + CProgBar.Width, CProgBar.Location.Y + ((CProgBar.Width / 2) - (stanL.Size.Height / 2)));
            }

            stanL.Visible = true;
            CProgBar.BringToFront();
            CProgBar.Visible = true;
            CProgBar.Start();
        }

        private void CProgBarOff() {
            CProgBar.Stop();
            CProgBar.Visible = false;
        }

        /// <summary>
        /// Keeps the start date no later than the end date by pulling the other picker along. That
        /// assignment raises doDTP_ValueChanged, which finds the values equal and stops.
        /// </summary>
        private void odDTP_ValueChanged(object sender, EventArgs e) {
            if (odDTP.Value > doDTP.Value)
                doDTP.Value = odDTP.Value;
        }

        private void doDTP_ValueChanged(object sender, EventArgs e) {
            if (odDTP.Value > doDTP.Value)
                odDTP.Value = doDTP.Value;
        }

        /// <summary>
        /// Closes the whole application, and as the form's CancelButton this also runs on Escape.
        /// </summary>
        private void anulujBTN_Click(object sender, EventArgs e) {
            Application.Exit();
        }

        #region Custom code
        // NOTE     : Dont touch this region, contents are auto generated

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TPobieranieWalut));
            this.downloadBTN = new System.Windows.Forms.Button();
            this.odDTP = new System.Windows.Forms.DateTimePicker();
            this.doDTP = new System.Windows.Forms.DateTimePicker();
            this.odL = new System.Windows.Forms.Label();
            this.doL = new System.Windows.Forms.Label();
            this.okresL = new System.Windows.Forms.Label();
            this.anulujBTN = new System.Windows.Forms.Button();
            this.stanL = new System.Windows.Forms.Label();
            this.CProgBar = new OptProgressControl.MatrixCircularProgressControl();
            this.SuspendLayout();
            // 
            // downloadBTN
            // 
            this.downloadBTN.Location = new System.Drawing.Point(80, 117);
            this.downloadBTN.Name = "downloadBTN";
            this.downloadBTN.Size = new System.Drawing.Size(79, 26);
            this.downloadBTN.TabIndex = 0;
            this.downloadBTN.Text = "Pobierz";
            this.downloadBTN.UseVisualStyleBackColor = true;
            this.downloadBTN.Click += new System.EventHandler(this.downloadBTN_Click);
            // 
            // odDTP
            // 
            this.odDTP.CustomFormat = "yyyy - MM - dd";
            this.odDTP.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.odDTP.Location = new System.Drawing.Point(70, 45);
            this.odDTP.Name = "odDTP";
            this.odDTP.Size = new System.Drawing.Size(90, 20);
            this.odDTP.TabIndex = 2;
            this.odDTP.ValueChanged += new System.EventHandler(this.odDTP_ValueChanged);
            // 
            // doDTP
            // 
            this.doDTP.CustomFormat = "yyyy - MM - dd";
            this.doDTP.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.doDTP.Location = new System.Drawing.Point(217, 45);
            this.doDTP.Name = "doDTP";
            this.doDTP.Size = new System.Drawing.Size(90, 20);
            this.doDTP.TabIndex = 3;
            this.doDTP.ValueChanged += new System.EventHandler(this.doDTP_ValueChanged);
            // 
            // odL
            // 
            this.odL.Location = new System.Drawing.Point(15, 48);
            this.odL.Name = "odL";
            this.odL.Size = new System.Drawing.Size(49, 13);
            this.odL.TabIndex = 4;
            this.odL.Text = "Od:";
            this.odL.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // doL
            // 
            this.doL.Location = new System.Drawing.Point(173, 48);
            this.doL.Name = "doL";
            this.doL.Size = new System.Drawing.Size(38, 13);
            this.doL.TabIndex = 5;
            this.doL.Text = "Do:";
            this.doL.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // okresL
            // 
            this.okresL.AutoSize = true;
            this.okresL.Location = new System.Drawing.Point(32, 21);
            this.okresL.Name = "okresL";
            this.okresL.Size = new System.Drawing.Size(38, 13);
            this.okresL.TabIndex = 6;
            this.okresL.Text = "Okres:";
            // 
            // anulujBTN
            // 
            this.anulujBTN.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.anulujBTN.Location = new System.Drawing.Point(176, 117);
            this.anulujBTN.Name = "anulujBTN";
            this.anulujBTN.Size = new System.Drawing.Size(81, 26);
            this.anulujBTN.TabIndex = 7;
            this.anulujBTN.Text = "Zamknij";
            this.anulujBTN.UseVisualStyleBackColor = true;
            this.anulujBTN.Click += new System.EventHandler(this.anulujBTN_Click);
            // 
            // stanL
            // 
            this.stanL.AutoSize = true;
            this.stanL.Location = new System.Drawing.Point(108, 85);
            this.stanL.Name = "stanL";
            this.stanL.Size = new System.Drawing.Size(131, 13);
            this.stanL.TabIndex = 8;
            this.stanL.Text = "Pobieranie kursów walut...";
            this.stanL.Visible = false;
            // 
            // CProgBar
            // 
            this.CProgBar.BackColor = System.Drawing.Color.Transparent;
            this.CProgBar.Font = new System.Drawing.Font("Arial", 7F);
            this.CProgBar.Interval = 100;
            this.CProgBar.Location = new System.Drawing.Point(53, 67);
            this.CProgBar.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.CProgBar.MinimumSize = new System.Drawing.Size(28, 28);
            this.CProgBar.Name = "CProgBar";
            this.CProgBar.Rotation = OptProgressControl.MatrixCircularProgressControl.Direction.CLOCKWISE;
            this.CProgBar.Size = new System.Drawing.Size(50, 50);
            this.CProgBar.StartAngle = 270F;
            this.CProgBar.TabIndex = 9;
            this.CProgBar.TickColor = System.Drawing.Color.FromArgb(((int)(((byte)(58)))), ((int)(((byte)(58)))), ((int)(((byte)(58)))));
            this.CProgBar.Value = 0;
            this.CProgBar.Visible = false;
            // 
            // TPobieranieWalut
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.CancelButton = this.anulujBTN;
            this.ClientSize = new System.Drawing.Size(343, 162);
            this.Controls.Add(this.CProgBar);
            this.Controls.Add(this.stanL);
            this.Controls.Add(this.anulujBTN);
            this.Controls.Add(this.okresL);
            this.Controls.Add(this.doL);
            this.Controls.Add(this.odL);
            this.Controls.Add(this.doDTP);
            this.Controls.Add(this.odDTP);
            this.Controls.Add(this.downloadBTN);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TPobieranieWalut";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Pobieranie kursów walut";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
