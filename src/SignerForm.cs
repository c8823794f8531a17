/*
 * Runs a batch of PDF signing jobs behind a small progress window. The SignByName overloads split
 * the comma lists of file ids and fields into list view rows, read the certificate through the
 * shared SignProcess and settle its state with the user. They then start SignProcess.Sign on a
 * background thread for row 0. The worker raises SignProgress, SignStepChanged and SaveLog events,
 * and each handler re-invokes itself on the UI thread. The progress handler paints the step
 * columns. The step-changed handler records each file's outcome in the result lists and starts the
 * next row through GoNext; after the last row it writes the joined results to the PdfSigner and
 * closes the form.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Com.Dalbero.Ca.Esign.PdfSigner;
namespace Com.Dalbero.Ca.Esign
{
	/// <summary>
	/// Summary description for SignerForm.
	/// </summary>
	public class SignerForm : System.Windows.Forms.Form
    {
        #region Field

        /// <summary>
        /// Status codes used as indexes into SignColor and SignText, so their order must match
        /// those arrays: 0 is yellow "Run", 2 is red "Error" and 3 is green "OK".
        /// </summary>
        private const int SIGN_GO = 0;
        private const int SIGN_STOP = 1;
        private const int SIGN_ERROR = 2;
        private const int SIGN_OK = 3;
        /// <summary>
        /// Background of even-numbered rows; ChangeListViewStatus reapplies it to a cell so the
        /// striping stays after a step cell is recoloured.
        /// </summary>
        private Color GRAY_LINE_COLOR = Color.FromArgb(224, 226, 225);

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panel1;
        private ProgressBar progressBar1;
        private GroupBox groupBox2;
        private TextBox txtErrorMsg;
        private ListView listView1;
        private System.Windows.Forms.ColumnHeader colIndex;
        private ColumnHeader colStep1;
        private ColumnHeader colStep2;
        private ColumnHeader colStep3;
        private ColumnHeader colStep4;
        private ColumnHeader colStep5;
        private Panel panel3;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private ImageList imageList1;
        private Panel panel2;
        private Panel panel5;
        private PictureBox pictureBox3;
        private Panel panel4;
        private Label label2;
        private Label label1;
        private Label label3;

        /// <summary>
        /// A single SignProcess instance shared by every row; GoSignProcess overwrites its FileId,
        /// Field and RecordIndex before each run, so only one row can be signing at a time.
        /// </summary>
        private SignProcess _SignProcess;
        /// <summary>
        /// Holds the running sign thread; it is set to null when a row completes or when starting
        /// the run fails.
        /// </summary>
        private Thread _SignThread;

        /// <summary>
        /// Step text colours, indexed by the SIGN_ constants.
        /// </summary>
        private Color[] SignColor = new Color[] { Color.Yellow, Color.Gray, Color.Red, Color.Green };
        /// <summary>
        /// Step cell captions, indexed by the SIGN_ constants; index 1 is an empty caption.
        /// </summary>
        private string[] SignText = new string[] { "Run", "", "Error", "OK" };

        /// <summary>
        /// Receives the final result strings and is written only when the last row completes or a
        /// completion handler throws, so it must be set through the Signer property before signing
        /// starts.
        /// </summary>
        private PdfSigner.PdfSigner _Signer;
        /// <summary>
        /// Row indexes still to process, in order. The completion handler takes RecordIndex + 1
        /// from this list to pick the next row and compares against its Count to detect the last
        /// row.
        /// </summary>
        private ArrayList _SignList;
        /// <summary>
        /// Row index of each failed file; a row that holds several failed files appears once per
        /// file.
        /// </summary>
        private ArrayList _ErrorList;
        /// <summary>
        /// Entries of the form "fileId,field,timestamp;" for each file that signed.
        /// </summary>
        private ArrayList _SignSuccessfulList;
        /// <summary>
        /// Entries of the form "fileId,field;" for each file that failed.
        /// </summary>
        private ArrayList _SignErrorList;
        /// <summary>
        /// Entries for every finished file: the success entry, or "fileId,field,;" with an empty
        /// timestamp on failure.
        /// </summary>
        private ArrayList _SignedList;

        private Label lbcerdays;
        private Label lbdaysHint;
        private Label lbCertificate;

        /// <summary>
        /// Overall outcome, "true" or "false", set when the last row completes.
        /// </summary>
        private string _SignResult = "";
        /// <summary>
        /// Failure messages from SaveLog events, joined without separators and written to the temp
        /// log after the last row.
        /// </summary>
        private string _SignErrorMsg = "";
        private string _CertResult = "";
        /// <summary>
        /// A certificate counts as nearly expired when its remaining days are between 0 and this
        /// value. It affects the label text and the pause before closing.
        /// </summary>
        private int AlertDays = 30;
        private string _SelectAddress;
        private string _SelectRunLog;
        #endregion Field

        #region Method

        /// <summary>
        /// Builds the controls, creates the result lists and SignProcess, and subscribes the three
        /// worker events once for the form's lifetime.
        /// </summary>
        public SignerForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            //
            _SignList = new ArrayList();
            _ErrorList = new ArrayList();
            _SignSuccessfulList = new ArrayList();
            _SignErrorList = new ArrayList();
            _SignedList = new ArrayList();

            _SignProcess = new SignProcess();
            _SignProcess.SignStepChanged += new SignProcess.SignProcessEventHandler(SignProcess_SignStepChanged);
            _SignProcess.SignProgress += new SignProcess.SignProcessEventHandler(SignProcess_SignProgress);
            _SignProcess.SaveLog += new SignProcess.SignProcessEventHandler(SignProcess_SaveLog);

            // Keeps the window above others; SignerForm_Shown sets this again once the form
            // appears.
            TopMost = true;
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Component cleanup runs only for explicit disposal; the finalizer path only reaches
            // the base class.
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SignerForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.colStep1 = new System.Windows.Forms.ColumnHeader();
            this.colIndex = new System.Windows.Forms.ColumnHeader();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.txtErrorMsg = new System.Windows.Forms.TextBox();
            this.colStep5 = new System.Windows.Forms.ColumnHeader();
            this.colStep2 = new System.Windows.Forms.ColumnHeader();
            this.colStep3 = new System.Windows.Forms.ColumnHeader();
            this.colStep4 = new System.Windows.Forms.ColumnHeader();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.listView1 = new System.Windows.Forms.ListView();
            this.panel3 = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.panel4 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lbcerdays = new System.Windows.Forms.Label();
            this.lbdaysHint = new System.Windows.Forms.Label();
            this.lbCertificate = new System.Windows.Forms.Label();
            this.panel5 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.panel4.SuspendLayout();
            this.panel5.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Controls.Add(this.groupBox2);
            this.panel1.Controls.Add(this.listView1);
            this.panel1.Controls.Add(this.panel3);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(380, 238);
            this.panel1.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Top;
            this.progressBar1.Location = new System.Drawing.Point(0, 235);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(380, 11);
            this.progressBar1.TabIndex = 27;
            // 
            // colStep1
            // 
            this.colStep1.Text = "Step 1";
            this.colStep1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // colIndex
            // 
            this.colIndex.Text = "No.";
            this.colIndex.Width = 30;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.txtErrorMsg);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox2.Location = new System.Drawing.Point(0, 180);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(380, 55);
            this.groupBox2.TabIndex = 28;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Sign Info";
            // 
            // txtErrorMsg
            // 
            this.txtErrorMsg.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtErrorMsg.Location = new System.Drawing.Point(3, 16);
            this.txtErrorMsg.Multiline = true;
            this.txtErrorMsg.Name = "txtErrorMsg";
            this.txtErrorMsg.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtErrorMsg.Size = new System.Drawing.Size(374, 36);
            this.txtErrorMsg.TabIndex = 1;
            // 
            // colStep5
            // 
            this.colStep5.Text = "Step 5";
            this.colStep5.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // colStep2
            // 
            this.colStep2.Text = "Step 2";
            this.colStep2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // colStep3
            // 
            this.colStep3.Text = "Step 3";
            this.colStep3.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // colStep4
            // 
            this.colStep4.Text = "Step 4";
            this.colStep4.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackgroundImage = global::Com.Dalbero.Ca.Esign.Properties.Resources.bg;
            this.pictureBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox2.Image = global::Com.Dalbero.Ca.Esign.Properties.Resources.bg;
            this.pictureBox2.Location = new System.Drawing.Point(0, 0);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(380, 50);
            this.pictureBox2.TabIndex = 12;
            this.pictureBox2.TabStop = false;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Y.png");
            this.imageList1.Images.SetKeyName(1, "Y.png");
            this.imageList1.Images.SetKeyName(2, "R.png");
            this.imageList1.Images.SetKeyName(3, "G.png");
            // 
            // listView1
            // 
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colIndex,
            this.colStep1,
            this.colStep2,
            this.colStep3,
            this.colStep4,
            this.colStep5});
            this.listView1.Dock = System.Windows.Forms.DockStyle.Top;
            this.listView1.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.Location = new System.Drawing.Point(0, 50);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(380, 130);
            this.listView1.TabIndex = 26;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.pictureBox3);
            this.panel3.Controls.Add(this.pictureBox1);
            this.panel3.Controls.Add(this.pictureBox2);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel3.Location = new System.Drawing.Point(0, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(380, 50);
            this.panel3.TabIndex = 25;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox1.Image = global::Com.Dalbero.Ca.Esign.Properties.Resources.eSign2;
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(140, 50);
            this.pictureBox1.TabIndex = 14;
            this.pictureBox1.TabStop = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.lbcerdays);
            this.panel2.Controls.Add(this.lbdaysHint);
            this.panel2.Controls.Add(this.lbCertificate);
            this.panel2.Controls.Add(this.panel4);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 238);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(380, 77);
            this.panel2.TabIndex = 30;
            // 
            // pictureBox3
            // 
            this.pictureBox3.Dock = System.Windows.Forms.DockStyle.Right;
            this.pictureBox3.ErrorImage = global::Com.Dalbero.Ca.Esign.Properties.Resources.b_01;
            this.pictureBox3.Image = global::Com.Dalbero.Ca.Esign.Properties.Resources.mmt_logo_2;
            this.pictureBox3.Location = new System.Drawing.Point(240, 0);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(140, 50);
            this.pictureBox3.TabIndex = 15;
            this.pictureBox3.TabStop = false;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.label3);
            this.panel4.Controls.Add(this.panel5);
            this.panel4.Controls.Add(this.label1);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel4.Location = new System.Drawing.Point(0, 34);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(380, 43);
            this.panel4.TabIndex = 25;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(86, 18);
            this.label1.TabIndex = 21;
            this.label1.Text = "CA Center:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(5, 7);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(109, 19);
            this.label2.TabIndex = 24;
            this.label2.Text = "TEL: 555-0100";
            // 
            // lbcerdays
            // 
            this.lbcerdays.AutoSize = true;
            this.lbcerdays.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbcerdays.ForeColor = System.Drawing.Color.Red;
            this.lbcerdays.Location = new System.Drawing.Point(214, 10);
            this.lbcerdays.Name = "lbcerdays";
            this.lbcerdays.Size = new System.Drawing.Size(27, 19);
            this.lbcerdays.TabIndex = 28;
            this.lbcerdays.Text = "30";
            // 
            // lbdaysHint
            // 
            this.lbdaysHint.AutoSize = true;
            this.lbdaysHint.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbdaysHint.Location = new System.Drawing.Point(243, 9);
            this.lbdaysHint.Name = "lbdaysHint";
            this.lbdaysHint.Size = new System.Drawing.Size(46, 18);
            this.lbdaysHint.TabIndex = 27;
            this.lbdaysHint.Text = "days!";
            // 
            // lbCertificate
            // 
            this.lbCertificate.AutoSize = true;
            this.lbCertificate.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbCertificate.Location = new System.Drawing.Point(15, 9);
            this.lbCertificate.Name = "lbCertificate";
            this.lbCertificate.Size = new System.Drawing.Size(196, 18);
            this.lbCertificate.TabIndex = 26;
            this.lbCertificate.Text = "Certificate will expired after";
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.label2);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel5.Location = new System.Drawing.Point(260, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(120, 43);
            this.panel5.TabIndex = 23;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.Color.Blue;
            this.label3.Location = new System.Drawing.Point(94, 6);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(153, 18);
            this.label3.TabIndex = 24;
            this.label3.Text = "http://ca.signcenter.example";
            // 
            // SignerForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(380, 315);
            this.ControlBox = false;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SignerForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sign Process Window";
            this.Shown += new System.EventHandler(this.SignerForm_Shown);
            this.panel1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.panel3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Write-only; stores the PdfSigner that receives SignResult, the result lists and
        /// LastErrorMsg at the end of the run.
        /// </summary>
        public PdfSigner.PdfSigner Signer
        {
            set { _Signer = value; }
        }

        /// <summary>
        /// Plain storage for a certificate result string that callers can read and write.
        /// </summary>
        public string CertResult
        {
            get { return _CertResult; }
            set { _CertResult = value; }
        }

        /// <summary>
        /// Copied into SignProcess.SelectAddress by each SignByName overload before the certificate
        /// is read.
        /// </summary>
        public string SelectAddress
        {
            get { return _SelectAddress; }
            set { _SelectAddress = value; }
        }

        /// <summary>
        /// Controls operation logging: the value "0" makes saveOperationLog return at once. It is
        /// also copied into SignProcess before the certificate read and before every row.
        /// </summary>
        public string SelectRunLog
        {
            get { return _SelectRunLog; }
            set { _SelectRunLog = value; }
        }

        /// <summary>
        /// Sign By Name
        /// </summary>
        /// <param name="fileIds">Selected Files fileIds,Example:10410079,102240869,</param>
        /// <param name="fields">Signed fields ,Example:contract.html,contract_02.pdf,</param>
        /// <param name="certName">Signer Name</param>
        /// <param name="bRun">true:Continue,false:Stop</param>
        public void SignByName(string fileIds, string fields, string certName, out bool bRun)
        {
            // bRun is true unless the certificate check ends in something other than OK or RETRY.
            // An exception caught below also leaves it true.
            bRun = true;
            try
            {
                #region 初始化界面
                //1、Init listView1
                InitListViewData(fileIds, fields.TrimEnd(',').TrimStart(','));
                #endregion
                // The SignProcess settings must be in place before ReadCertificate, which produces
                // the SignCertState tested next.
                _SignProcess.SelectAddress = _SelectAddress;
                _SignProcess.SelectRunLog = SelectRunLog;
                saveOperationLog("Begin ReadCertificate, certName:'" + certName + "'");
                _SignProcess.ReadCertificate(certName);
                // CertStates returns "Ok", "Retry" or "Cancel", and ToUpper maps them to the cases
                // below. "Cancel" and any other text fall to default and stop the run.
                switch (CertStates(_SignProcess.SignCertState, certName).ToUpper())
                {
                    case "OK":
                        saveOperationLog("CertStates OK , certName:'" + certName + "'");
                        break;
                    case "RETRY":
                        saveOperationLog("CertStates RETRY, certName:'" + certName + "'");
                        // Retry calls this method again with the same arguments, which rebuilds
                        // the list view and reads the certificate again. This repeats for as long
                        // as the user keeps choosing Retry or the state stays unknown.
                        SignByName(fileIds, fields.TrimEnd(',').TrimStart(','), certName, out bRun);
                        return;
                    default:
                        saveOperationLog("CertStates Default,Stop Run.");
                        bRun = false;
                        return;
                }
                // Row 0's Tag is "ids;fields", built by InitListViewData. Only this first row is
                // started here, and later rows are chained from SignProcess_SignStepChanged.
                string strTag = listView1.Items[0].Tag.ToString();
                string[] eachTag = strTag.Split(';');
                string strFileIdArray = eachTag[0];
                string strFieldNameArray = eachTag[1];
                // Returns as soon as the thread has started; the outcome arrives later through the
                // SignProcess events.
                GoSignProcess(strFileIdArray, strFieldNameArray, 0);
            }
            catch (Exception ex)
            {
                // Covers failures before the thread starts, such as mismatched list lengths from
                // InitListViewData. The message is shown in the text box and in a warning box with
                // the inputs.
                _SignThread = null;
                txtErrorMsg.Text = ex.Message;
                MessageBox.Show(ex.Message + " PDF_ID:'" + fileIds + "',Field_ID:'" + fields + "'Signer:'" + certName
                                            + "'", "eSignX簽核引擎友情提醒--", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Sign By Name
        /// </summary>
        /// <param name="fileIds">Selected Files fileIds,Example:10410079,102240869,</param>
        /// <param name="fields">Signed fields ,Example:contract.html,contract_02.pdf,</param>
        /// <param name="certName">Signer Name</param>
        /// <param name="bRun">true:Continue,false:Stop</param>
        public void SignByName(string fileIds, string fields, string certName, string certFilter, out bool bRun)
        {
            // Same flow as the three-argument overload, except that certFilter is passed to
            // ReadCertificate and failures are also written to the temp log.
            bRun = true;
            try
            {
                #region 初始化界面
                //1、Init listView1
                InitListViewData(fileIds, fields.TrimEnd(',').TrimStart(','));
                #endregion
                _SignProcess.SelectAddress = _SelectAddress;
                _SignProcess.SelectRunLog = SelectRunLog;
                saveOperationLog("Begin ReadCertificate, certName:'" + certName + "'");
                // certFilter narrows the certificate search inside SignProcess; it is also echoed
                // in the error messages.
                _SignProcess.ReadCertificate(certName, certFilter);
                switch (CertStates(_SignProcess.SignCertState, certName).ToUpper())
                {
                    case "OK":
                        saveOperationLog("CertStates OK , certName:'" + certName + "'");
                        break;
                    case "RETRY":
                        saveOperationLog("CertStates RETRY, certName:'" + certName + "'");
                        // Retry repeats the whole call, including certFilter, so the list view is
                        // rebuilt and the certificate read again.
                        SignByName(fileIds, fields.TrimEnd(',').TrimStart(','), certName, certFilter, out  bRun);
                        return;
                    default:
                        saveOperationLog("CertStates Default,Stop Run.");
                        bRun = false;
                        return;
                }
                string strTag = listView1.Items[0].Tag.ToString();
                string[] eachTag = strTag.Split(';');
                string strFileIdArray = eachTag[0];
                string strFieldNameArray = eachTag[1];
                GoSignProcess(strFileIdArray, strFieldNameArray, 0);
            }
            catch (Exception ex)
            {
                _SignThread = null;
                txtErrorMsg.Text = ex.Message;
                // Also writes the failure, with the file ids, fields, signer and filter, to the
                // daily temp log.
                saveLogToTemp("error", "SignByName Error: PDF_ID:'" + fileIds + "',Field_ID:'" + fields + "'Signer:'" + certName
                                                        + "',CA:"+certFilter+" Error Msg:"+ex.Message);

                MessageBox.Show(ex.Message + " PDF_ID:'" + fileIds + "',Field_ID:'" + fields + "'Signer:'" + certName
                                            + "',CA:"+certFilter, "eSignX簽核引擎友情提醒--", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Sign By Name
        /// </summary>
        /// <param name="fileIds">Selected Files fileIds,Example:10410079,102240869,</param>
        /// <param name="fields">Signed fields ,Example:contract.html,contract_02.pdf,</param>
        /// <param name="certName">Signer Name</param>
        /// <param name="bRun">true:Continue,false:Stop</param>
        public void SignByName(string fileIds, string fields, string certName, string certFilter, string timestamp, out bool bRun)
        {
            // Same flow as the four-argument overload, with a timestamp value handed to
            // SignProcess.
            bRun = true;
            try
            {
                #region 初始化界面
                //1、Init listView1
                InitListViewData(fileIds, fields.TrimEnd(',').TrimStart(','));
                #endregion
                // TimeStamp is set first so it is already on SignProcess when the certificate is
                // read and the rows are signed.
                _SignProcess.TimeStamp = timestamp;
                _SignProcess.SelectAddress = _SelectAddress;
                _SignProcess.SelectRunLog =SelectRunLog;
                saveOperationLog("Begin ReadCertificate, certName:'" + certName + "'");
                _SignProcess.ReadCertificate(certName, certFilter);
                switch (CertStates(_SignProcess.SignCertState, certName).ToUpper())
                {
                    case "OK":
                        saveOperationLog("CertStates OK , certName:'" + certName + "'");
                        break;
                    case "RETRY":
                        saveOperationLog("CertStates RETRY, certName:'" + certName + "'");
                        // A retry passes the timestamp again, so every attempt keeps the same
                        // settings.
                        SignByName(fileIds, fields.TrimEnd(',').TrimStart(','), certName, certFilter, timestamp, out  bRun);
                        return;
                    default:
                        saveOperationLog("CertStates Default,Stop Run.");
                        bRun = false;
                        return;
                }
                string strTag = listView1.Items[0].Tag.ToString();
                string[] eachTag = strTag.Split(';');
                string strFileIdArray = eachTag[0];
                string strFieldNameArray = eachTag[1];
                GoSignProcess(strFileIdArray, strFieldNameArray, 0);
            }
            catch (Exception ex)
            {
                _SignThread = null;
                txtErrorMsg.Text = ex.Message;
                MessageBox.Show(ex.Message + " PDF_ID:'" + fileIds + "',Field_ID:'" + fields + "'Signer:'" + certName
                                            + "',CA:"+certFilter, "eSignX簽核引擎友情提醒--", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Initialize ListView data based on Input Parameter
        /// </summary>
        /// <param name="fileIds">Selected Files fileIds</param>
        /// <param name="fields">Signed fields Name</param>
        private void InitListViewData(string fileIds, string fields)
        {
            //Initialize ListView 初始化变量
            listView1.Items.Clear();
            // Resets the per-run lists so results from an earlier call on the same form are not
            // counted again.
            _SignList.Clear();
            _ErrorList.Clear();
            _SignErrorList.Clear();
            _SignSuccessfulList.Clear();
            //  fileIds filters last ","
            if (fileIds.EndsWith(","))
            {
                // Drops one trailing comma, so "a,b," gives two ids rather than a third empty one.
                fileIds = fileIds.Substring(0, fileIds.Length - 1);
            }
            // fields filters last ","
            if (fields.EndsWith(","))
            {
                fields = fields.Substring(0, fields.Length - 1);
            }

            // Ids and fields are paired by position: id i is signed into field i.
            string[] fileIdTemp = fileIds.Split(',');
            string[] fieldTemp = fields.Split(',');
            //两个参数的长度对应不上
            if (fileIdTemp.Length != fieldTemp.Length)
            {
                // Unequal counts throw. SignByName catches this, shows it, and signing never
                // starts.
                throw new Exception("Input Parameter is Incorrect! ");
            }
            //初始化进度条 每50个为一组 隔行显示颜色
            int eachGroupCount = 50;//progressBarEachStep, 亦为一行多少列

            // With more than one file, files are grouped 50 to a row. For example, 120 ids give
            // 120/50 = 2 full rows plus one row for the remaining 20, so 3 rows.
            if (fileIdTemp.Length > 1)
            {
                int groupCount = fileIdTemp.Length / eachGroupCount;//progressBarRow
                // Adds one row for a partial group; 100 ids give exactly 2 rows and no extra.
                groupCount = fileIdTemp.Length % eachGroupCount > 0 ? groupCount + 1 : groupCount;//增加余数组 

                for (int i = 0; i < groupCount; i++)
                {
                    string index = Convert.ToString(i + 1);
                    ListViewItem item = new ListViewItem(new String[] { index, "", "", "", "", "" });


                    //分组
                    string strGroupFileIds = "";
                    string strGroupFieldNames = "";
                    for (int j = 0; j < eachGroupCount; j++)
                    {
                        // The last group can be short, so indexes past the end are skipped; row 2
                        // of 120 ids takes indexes 100 to 119.
                        if (i * eachGroupCount + j < fileIdTemp.Length)
                        {
                            if (String.IsNullOrEmpty(strGroupFileIds))
                            {
                                strGroupFileIds = fileIdTemp[i * eachGroupCount + j];
                            }
                            else
                            {
                                strGroupFileIds = strGroupFileIds + "," + fileIdTemp[i * eachGroupCount + j];
                            }

                            if (String.IsNullOrEmpty(strGroupFieldNames))
                            {
                                strGroupFieldNames = fieldTemp[i * eachGroupCount + j];
                            }
                            else
                            {
                                strGroupFieldNames = strGroupFieldNames + "," + fieldTemp[i * eachGroupCount + j];
                            }
                        }
                    }

                    // Tag format is "id1,id2,...;field1,field2,...". GoNext, GoSignProcess and the
                    // completion handler all split it on ";" and then ",".
                    item.Tag = strGroupFileIds + ";" + strGroupFieldNames;

                    // Even rows use the gray stripe and odd rows white.
                    item.BackColor = (i % 2 == 0) ? GRAY_LINE_COLOR : Color.White;
                    listView1.Items.Add(item);
                    _SignList.Add(i);
                }
            }
            else
            {
                // Reached only for a single id, which becomes one row tagged "id;field".
                for (int i = 0; i < fileIdTemp.Length; i++)
                {
                    string index = Convert.ToString(i + 1);
                    ListViewItem item = new ListViewItem(new String[] { index, "", "", "", "", "" });
                    item.Tag = fileIdTemp[i] + ";" + fieldTemp[i];

                    item.BackColor = (i % 2 == 0) ? GRAY_LINE_COLOR : Color.White;
                    listView1.Items.Add(item);
                    _SignList.Add(i);
                }
            }


            // Uses the same row count as above: 120 ids give 3 rows and 1 id gives 1 row.
            int progressBarRow = fileIdTemp.Length / eachGroupCount;
            progressBarRow = fileIdTemp.Length % eachGroupCount > 0 ? progressBarRow + 1 : progressBarRow;//增加余数组 
            // Each row has five step columns, so 3 rows give a maximum of 15, matching
            // ChangeListViewStatus, which sets row * 5 + col.
            progressBar1.Maximum = progressBarRow * 5;
            progressBar1.Step = 1;
            progressBar1.Minimum = 0;
            progressBar1.Value = 0;
        }

        /// <summary>
        /// 更改显示界面 指定行 指定列 彩色圆点/步骤显示文字
        /// </summary>
        /// <param name="row">行</param>
        /// <param name="col">列</param>
        /// <param name="imgIndex">图标序号</param>
        private void ChangeListViewStatus(int row, int col, int imgIndex)
        {
            // Rows outside the list leave the cells untouched, but the progress bar is still moved
            // below.
            if (row < listView1.Items.Count && row >= 0)
            {
                // Sub items only show their own colours when the item style is turned off for
                // them.
                listView1.Items[row].UseItemStyleForSubItems = false;
                // Resets the cell to the row's stripe colour so the row stays striped after a
                // status change.
                listView1.Items[row].SubItems[col].BackColor = (row % 2 == 0) ? GRAY_LINE_COLOR : Color.White;
                listView1.Items[row].SubItems[col].ForeColor = SignColor[imgIndex];
                listView1.Items[row].SubItems[col].Text = SignText[imgIndex];
                // Scrolls the list so the row being signed stays in view.
                listView1.Items[row].EnsureVisible();
            }
            //加一步
            progressBar1.Value = row * 5 + col;//加一列
        }

        private string MsgKeyReplace(string msg)
        {
            // Swaps two fixed server address strings for the labels "FileServer" and "eSignServer"
            // before messages are shown or handed to the PdfSigner.
            return msg.Replace("10.153.24.73", "FileServer").Replace("10.153.24.98", "eSignServer");
        }
        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="msg"></param>
        private void OutputErrorMsg(string msg)
        {
            // The raw message goes to the operation log; only the text box shows the replaced
            // version.
            saveOperationLog("OutputErrorMsg:" + msg);
            txtErrorMsg.Text = MsgKeyReplace(msg);
        }
        /// <summary>
        /// 开始数字签核
        /// </summary>
        /// <param name="fileId">File File ID</param>
        /// <param name="field">Signed Field Name(Example:hidden1)</param>
        /// <param name="recordIndex">For record index about ListView Record</param>
        private void GoSignProcess(string fileId, string field, int recordIndex)
        {

            // Parameters are placed on the shared SignProcess before Sign runs on the new thread,
            // which reads them there; RecordIndex comes back in every event so the handlers know
            // which row to update.
            _SignProcess.FileId = fileId;
            _SignProcess.Field = field;
            _SignProcess.RecordIndex = recordIndex;
            _SignProcess.SelectRunLog = SelectRunLog;
            saveOperationLog("Start SignProcess fileID:" + fileId + " field:" + field);
            _SignThread = new Thread(_SignProcess.Sign);
            _SignThread.Name = "Sign Thread";
            // A background thread does not keep the process alive once the foreground threads end.
            _SignThread.IsBackground = true;
            _SignThread.Start();
        }

        private void SignProcess_SignProgress(object sender, SignProgressEventArgs e)
        {
            // The event is raised on the sign thread, so the handler re-invokes itself on the UI
            // thread. Invoke blocks the worker until the UI update finishes, and nothing is sent
            // once the form is disposed.
            if (this.InvokeRequired)
            {
                if (!this.IsDisposed)
                    this.Invoke(new SignProcess.SignProcessEventHandler(
                        SignProcess_SignProgress), new object[] { sender, e });
            }
            else
            {
                // Progress steps up to Completed go through the switch below; Failed is handled
                // separately. The comparison uses the declared order of SignStep.
                if (e.SignStep <= SignStep.Completed)
                {
                    switch (e.SignStep)
                    {
                        // Both Initializing and FindedCertificate only show column 1 as running;
                        // column 1 turns OK once GetHash arrives.
                        case SignStep.Initializing:
                            ChangeListViewStatus(e.RecordIndex, 1, SIGN_GO);
                            break;
                        case SignStep.FindedCertificate:
                            ChangeListViewStatus(e.RecordIndex, 1, SIGN_GO);
                            break;
                        case SignStep.GetHash:
                            // Each step marks the previous column SIGN_OK and the next column
                            // SIGN_GO. Column 0 holds the row number, so the steps use
                            // columns 1 to 5.
                            ChangeListViewStatus(e.RecordIndex, 1, SIGN_OK);
                            ChangeListViewStatus(e.RecordIndex, 2, SIGN_GO);
                            break;
                        case SignStep.SignMsg:
                            ChangeListViewStatus(e.RecordIndex, 2, SIGN_OK);
                            ChangeListViewStatus(e.RecordIndex, 3, SIGN_GO);
                            break;
                        case SignStep.SetSignedMsg:
                            ChangeListViewStatus(e.RecordIndex, 3, SIGN_OK);
                            ChangeListViewStatus(e.RecordIndex, 4, SIGN_GO);
                            break;
                        // Completed marks the last two columns OK at once, taking the bar to row *
                        // 5 + 5.
                        case SignStep.Completed:
                            ChangeListViewStatus(e.RecordIndex, 4, SIGN_OK);
                            ChangeListViewStatus(e.RecordIndex, 5, SIGN_OK);
                            break;
                    }
                }
                // A failure paints the column of the step that was running red and shows the
                // message.
                if (e.SignStep == SignStep.Failed)
                {
                    // On failure, CurrentStep tells which column was running, and that column is
                    // painted with SIGN_ERROR.
                    switch (e.CurrentStep)
                    {
                        // Failures during Initializing or FindedCertificate both land in column 1.
                        case SignStep.Initializing:
                            ChangeListViewStatus(e.RecordIndex, 1, SIGN_ERROR);
                            break;
                        case SignStep.FindedCertificate:
                            ChangeListViewStatus(e.RecordIndex, 1, SIGN_ERROR);
                            break;
                        case SignStep.GetHash:
                            ChangeListViewStatus(e.RecordIndex, 2, SIGN_ERROR);
                            break;
                        case SignStep.SignMsg:
                            ChangeListViewStatus(e.RecordIndex, 3, SIGN_ERROR);
                            break;
                        case SignStep.SetSignedMsg:
                            ChangeListViewStatus(e.RecordIndex, 4, SIGN_ERROR);
                            break;
                    }
                    // Writes the message to the operation log and shows it with server names
                    // replaced.
                    OutputErrorMsg(e.Message);
                }
            }
        }

        /// <summary>
        /// Records the outcome of each finished row and chains the next one. It works only when
        /// HasCompleted is set and, like SignProgress, runs on the UI thread.
        /// </summary>
        private void SignProcess_SignStepChanged(object sender, SignProgressEventArgs e)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    if (!this.IsDisposed)
                        this.Invoke(new SignProcess.SignProcessEventHandler(
                            SignProcess_SignStepChanged), new object[] { sender, e });
                }
                else
                {
                    if (e.HasCompleted)
                    {
                        // The finished row's thread reference is dropped before any next thread is
                        // started.
                        _SignThread = null;
                        if (e.SignStep == SignStep.Failed)
                        {
                            //Get fileId And Field
                            string[] eachTag = listView1.Items[e.RecordIndex].Tag.ToString().Split(';');

                             
                                // In a grouped row, one failure marks every file in that row
                                // failed, and each gets its own error and signed entry.
                                if (eachTag[0].Contains(","))
                                {
                                    //为了处理多个PDF文件 单个步骤 失败的情况
                                    string[] fileIds = eachTag[0].Split(',');
                                    string[] fields = eachTag[1].Split(',');
                                    for (int i = 0; i < fileIds.Length; i++)
                                    {
                                        string str = fileIds[i] + "," + fields[i] + ";";
                                        // The row index is added once per failed file, so a row of
                                        // 50 failed files adds 50 entries.
                                        _ErrorList.Add(e.RecordIndex);
                                        _SignErrorList.Add(str);
                                        _SignedList.Add(fileIds[i] + "," + fields[i] + ",;");
                                    }
                                }
                                else
                                {
                                    // Single file: "id;field" becomes "id,field;" in the error
                                    // list and "id,field,;" in the signed list.
                                    string str = listView1.Items[e.RecordIndex].Tag.ToString().Replace(";", ",") + ";";
                                    _ErrorList.Add(e.RecordIndex);
                                    _SignErrorList.Add(str);
                                    _SignedList.Add(listView1.Items[e.RecordIndex].Tag.ToString().Replace(";", ",") + ",;");
                                }
                            }
                        else
                        {
                            // On success, Message holds timestamps, comma-joined for a grouped row
                            // and aligned by position with the row's ids. For example, "T1,,T3"
                            // for ids a, b and c records a and c as signed and b as failed.
                            if (e.Message.Contains(","))
                            {
                                //为了处理多个PDF文件 单个步骤 Completed的情况
                                //增加Timestamp为,连接
                                //同一条记录 获取多个Timestamp 
                                string[] timestampArr = e.Message.Split(',');
                                string[] eachTag = listView1.Items[e.RecordIndex].Tag.ToString().Split(';');
                                string[] fileIds = eachTag[0].Split(',');
                                string[] fields = eachTag[1].Split(',');
                                for (int i = 0; i < timestampArr.Length; i++)
                                {
                                    // An empty timestamp marks that file as failed, even though
                                    // the row as a whole completed.
                                    if (!string.IsNullOrEmpty(timestampArr[i]))
                                    {
                                        string str = fileIds[i] + "," + fields[i] + "," + timestampArr[i] + ";";
                                        _SignSuccessfulList.Add(str);
                                        _SignedList.Add(str);
                                    }
                                    else
                                    {
                                        string str = fileIds[i] + "," + fields[i] + ";";
                                        _ErrorList.Add(e.RecordIndex);
                                        _SignErrorList.Add(str);
                                        _SignedList.Add(fileIds[i] + "," + fields[i] + ",;");
                                    }
                                }
                            }
                            else
                            {
                                // Single file: the tag becomes "id,field" and the message is
                                // appended as its timestamp, as in "id,field,T1;".
                                string str = listView1.Items[e.RecordIndex].Tag.ToString().Replace(";", ",") + "," + e.Message + ";";
                                _SignSuccessfulList.Add(str);
                                _SignedList.Add(str);
                            }
                        }

                        // _SignList holds the row indexes 0 to n-1, so the next row is RecordIndex
                        // + 1. The next thread starts from here, which keeps rows running one at a
                        // time.
                        if (e.RecordIndex + 1 < _SignList.Count)
                        {
                            e.HasCompleted = false;//任务状态
                            int nextRow = (int)_SignList[e.RecordIndex + 1];
                            GoNext(nextRow);
                        }
                        else
                        {
                            // When the last row finishes with any failures, the failed row indexes
                            // replace _SignList, one entry per failed file, and the PdfSigner
                            // receives "false" with all three result strings.
                            if (_ErrorList.Count > 0)
                            {
                                _SignList.Clear();

                                for (int i = 0; i < _ErrorList.Count; i++)
                                {
                                    _SignList.Add(_ErrorList[i]);
                                }
                                _ErrorList.Clear();

                                _SignResult = "false";
                                _Signer.SignResult = "false";
                                _Signer.SignErrorList = GetList(_SignErrorList);
                                _Signer.SignSuccessfulList = GetList(_SignSuccessfulList);
                                _Signer.SignedList = GetList(_SignedList);
                                // The last message shown in the text box becomes the signer's
                                // error text, with server names replaced.
                                _Signer.LastErrorMsg = MsgKeyReplace(txtErrorMsg.Text);
                            }
                            else
                            {
                                // When every file signed, SignErrorList is left unset and
                                // LastErrorMsg is cleared.
                                _SignResult = "true";
                                _Signer.SignResult = "true";
                                _Signer.SignSuccessfulList = GetList(_SignSuccessfulList);
                                _Signer.SignedList = GetList(_SignedList);
                                _Signer.LastErrorMsg = "";
                            }
                            // A nearly expired certificate, 0 to 29 days remaining, holds the
                            // window for two seconds so the expiry notice can be read. This blocks
                            // the UI thread.
                            if (_SignProcess.CerDays >= 0 && _SignProcess.CerDays < AlertDays)
                            {
                                Thread.Sleep(2000);
                            }
                            // Closing the form ends the run; SignByName has already returned, so
                            // callers read the results from the PdfSigner.
                            Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while recording results or chaining rows reports the partial lists
                // as a failure and closes the form.
                _SignThread = null;
                _Signer.SignResult = "false";
                _Signer.SignErrorList = GetList(_SignErrorList);
                _Signer.SignSuccessfulList = GetList(_SignSuccessfulList);
                _Signer.SignedList = GetList(_SignedList);
                _Signer.LastErrorMsg = MsgKeyReplace(ex.Message);
                OutputErrorMsg(ex.Message);
                Close();
            }
        }
        /// <summary>
        /// 保存日志，出错时写入本地日志
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SignProcess_SaveLog(object sender, SignProgressEventArgs e)
        {
            // Keeps a running failure message and writes it to the temp log once the last row has
            // completed.
            try
            {
                // Same marshaling as the other handlers: the call moves to the UI thread and is
                // skipped once the form is disposed.
                if (this.InvokeRequired)
                {
                    if (!this.IsDisposed)
                        this.Invoke(new SignProcess.SignProcessEventHandler(
                            SignProcess_SaveLog), new object[] { sender, e });
                }
                else
                {

                    // Only Failed events add their message; others leave the text unchanged.
                    _SignErrorMsg = e.SignStep == SignStep.Failed ? _SignErrorMsg + e.Message : _SignErrorMsg;

                    // Writes once, when the last row's completion arrives, and only if some
                    // failure text was collected.
                    if (e.HasCompleted && e.RecordIndex + 1 == _SignList.Count && _SignErrorMsg.Length > 0)
                    {
                        saveLogToTemp("ERROR", _SignErrorMsg);
                    }

                }
            }
            catch (Exception ex)
            {
                // Errors while logging are only shown in the text box; the run continues.
                OutputErrorMsg(ex.Message);
            }
        }

        private void GoNext(int row)
        {
            // Reads the row's "ids;fields" tag and starts signing it with that row index.
            string strTag = listView1.Items[row].Tag.ToString();
            string[] eachTag = strTag.Split(';');
            string strFileIdArray = eachTag[0];
            string strFieldNameArray = eachTag[1];
            GoSignProcess(strFileIdArray, strFieldNameArray, row);
        }

        private string GetList(ArrayList arl)
        {
            // Joins each entry's text with no separator. Entries already end in ";", so two
            // entries give "a,f1,T1;b,f2;", and an empty list gives "".
            string strList = "";
            for (int i = 0; i < arl.Count; i++)
            {
                strList += arl[i].ToString();
            }
            return strList;
        }

        /// <summary>
        /// Updates the expiry banner, then maps the certificate state code to "Ok", "Retry" or
        /// "Cancel", asking the user where the code calls for it.
        /// </summary>
        private string CertStates(string certStatesFlag, string certName)
        {
            string strCertResult = "";
            // Shows the countdown only when 0 <= days < 30; for example, 12 days shows "12 days!",
            // while 45 or a negative value shows the welcome text.
            if (Certificate.CerDays < AlertDays && Certificate.CerDays >= 0)
            {
                lbCertificate.Text = "Certificate will expired after";
                lbcerdays.Visible = true;
                lbdaysHint.Visible = true;
            }
            else
            {
                lbCertificate.Text = "Welcome to use eSign Cloud!";
                lbcerdays.Visible = false;
                lbdaysHint.Visible = false;
            }
            lbcerdays.Text = Certificate.CerDays.ToString();
            // Repaints now so the banner is current before any dialog below blocks the UI thread.
            this.Refresh();
            switch (certStatesFlag)
            {
                // States 0 and 1 go straight to signing.
                case "0":
                case "1":
                    return "Ok";
                case "2":
                    strCertResult = updateCertByOldCert("2", certName);
                    break;
                // States 3, 5, 6 and 7 show the certificate dialog, which returns "Cancel"
                // whichever button is pressed, so the run stops.
                case "3":
                    strCertResult = installCertByPwd("3", certName);
                    break;
                case "4":
                    // State 4 lets the user retry the certificate selection or give up.
                    strCertResult = trySelectCertAgain();
                    break;
                case "5":
                    strCertResult = installCertByPwd("5", certName);
                    break;
                case "6":
                    strCertResult = installCertByPwd("6", certName);
                    break;
                case "7":
                    strCertResult = installCertByPwd("7", certName);
                    break;
                default:

                    // Any unrecognised code, including null, retries, so SignByName reads the
                    // certificate again.
                    strCertResult = "Retry";
                    break;
            }
            return strCertResult;
        }

        /// <summary>
        /// Asks whether to get a new certificate; "Yes" opens the certificate site and returns
        /// "Ok", so signing continues.
        /// </summary>
        private string updateCertByOldCert(string certStateFlag, string certName)
        {
            string strOuterLine = "___________________________________________\n";
            // Flag "2" gives the expired wording; other flags give the expiring-soon wording.
            string strShowMsg = ((certStateFlag == "2")
                                        ? ("\n尊敬的" + certName + ":\n　　您的憑證已經過期,是否下載安裝新憑證? \n")
                                        : ("\n尊敬的" + certName + ":\n　　您的憑證即將過期,是否下載安裝新憑證? \n"));
            string strSelect = ((certStateFlag == "1")
                                        ? ("繼續。\n")
                                        : ("取消。\n"));
            if (System.Windows.Forms.MessageBox.Show(strShowMsg + strOuterLine
                + "選擇'是',直接下載安裝新憑證!\n選擇'否',取消."
                + strSelect + strOuterLine, "eSignX簽核引擎友情提醒--",
                MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Process.Start("http://ca.signcenter.example/");
                return "Ok";
            }
            //如果不是所期望的返回值.如果是不需要更新則返回OK,如果是需要更新且用戶不進行時則返回Cancel
            string strReturn;
            // Flag "1" continues after "No". CertStates only sends "2", so "No" returns "Cancel"
            // and puts an expiry note in the text box.
            if (certStateFlag == "1")
                strReturn = "Ok";
            else
            {
                strReturn = "Cancel";
                txtErrorMsg.Text = (certStateFlag == "2" ? ("您選擇的憑證" + certName + "已經過期。") : ("您選擇的憑證" + certName + "即將過期，請儘快下載安裝新憑證！"));
            }
            return strReturn;
        }

        /// <summary>
        /// Picks a message for the certificate problem code, shows it in the text box and a Yes/No
        /// box, and opens the certificate site on "Yes". Both answers return "Cancel".
        /// </summary>
        private string installCertByPwd(string certStateFlag, string certName)
        {
            string strOuterLine = "__________________________________________________\n";
            string strShowMsg = "";
            switch (certStateFlag)
            {
                case "3":
                    strShowMsg = "\n　　未檢測到與'" + certName + "'相關數字憑證,請確認您是否已經安裝個人數字憑證。\n是否下載安裝您的數字憑證?\n"; break;
                case "5":
                    strShowMsg = "\n　　您選擇的數字憑證與系統指定的'" + certName + "'匹配不正確,請確認您\n是否選擇了正確的數字憑證。是否下載安裝您的數字憑證?\n"; break;
                case "7":
                    strShowMsg = "\n　　您選擇的數字憑證'" + certName + "'未包含對應的私密金鑰,請確認您是否選\n擇了正確的數字憑證。是否下載安裝您的數字憑證?\n"; break;
                // Code "6" and any code not listed use the failed-validation wording.
                default:
                    strShowMsg = "\n　　您選擇的數字憑證'" + certName + "'未能通過驗證,請確認您是否選擇了正確\n的數字憑證。是否下載安裝您的數字憑證?\n"; break;
            }
            txtErrorMsg.Text = strShowMsg;
            if (System.Windows.Forms.MessageBox.Show(strShowMsg + strOuterLine
                + " \n選擇'是',進入下載安裝數字憑證介面!\n選擇'否',取消。\n" + strOuterLine, "eSignX簽核引擎友情提醒--", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Process.Start("http://ca.signcenter.example/");
                return "Cancel";
            }
            return "Cancel";
        }

        /// <summary>
        /// Retry makes CertStates return "Retry", so SignByName reads the certificate again; Cancel
        /// stops the run.
        /// </summary>
        private string trySelectCertAgain()
        {
            string strOuterLine = "______________________\n";
            string strShowMsg = "\n　　請選擇您的數字憑證。\n";
            txtErrorMsg.Text = strShowMsg;
            if (System.Windows.Forms.MessageBox.Show(strShowMsg + strOuterLine
                + "選擇'Retry',重試!\n選擇'Cancel',退出。\n" + strOuterLine, "eSignX簽核引擎友情提醒--",
                MessageBoxButtons.RetryCancel) == DialogResult.Retry)
            {
                return "Retry";
            }
            return "Cancel";
        }

        private void SendLog(string level, string msg)
        {
        }
        /// <summary>
        /// Save Log to Temp Directory
        /// </summary>
        /// <param name="level">Log Level</param>
        /// <param name="msg">Log Message</param>
        public void saveLogToTemp(string level, string msg)
        {
            // Sets the process current directory to the user's Personal folder and appends a
            // timestamped line to a daily ".Log" file under "eSignCloud". Errors while writing are
            // ignored.
            try
            {
                // Changing CurrentDirectory affects relative paths across the whole process, not
                // just this method.
                Environment.CurrentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string logPath = Environment.CurrentDirectory + "\\eSignCloud\\";
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                string str = "";
                // File name is the date as yyyyMMdd plus ".Log", so each day gets its own file and
                // repeat calls append to it.
                string logFile = String.Format("{0:yyyyMMdd}", DateTime.Now) + ".Log";
                StreamWriter sw = new StreamWriter(logPath + logFile, true);
                // Line format is "yyyy-MM-dd HH:mm:ss ffff: message".
                str = String.Format("{0:yyyy-MM-dd HH:mm:ss ffff}", DateTime.Now) + ": " + msg;
                sw.WriteLine(str);
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        public void saveOperationLog(string msg)
        {
            // The value "0" turns operation logging off; any other value, including null, logs.
            if (SelectRunLog == "0")
                return;
            try
            {
                Environment.CurrentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string logPath = Environment.CurrentDirectory + "\\eSignCloud\\";
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                string str = "";
                // Same folder and line format as saveLogToTemp, with a "_R.Log" suffix to keep
                // operation traces apart from error logs.
                string logFile = String.Format("{0:yyyyMMdd}", DateTime.Now) + "_R.Log";
                StreamWriter sw = new StreamWriter(logPath + logFile, true);
                str = String.Format("{0:yyyy-MM-dd HH:mm:ss ffff}", DateTime.Now) + ": " + msg;
                sw.WriteLine(str);
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        private void btCancel_Click(System.Object sender, System.EventArgs e)
        {
            Close();
        }

        private static string GetMsgError(int iError)
        {
            string strError = "";
            switch (iError)
            {
                case 0:
                    strError = "OK";
                    break;
                case 1:
                    strError = "No Reader";
                    break;
                case 2:
                    strError = "No Card Inserted";
                    break;
                case 3:
                    strError = "No Response";
                    break;
                case 4:
                    strError = "Unknown Card Type";
                    break;
                case 5:
                    strError = "Connect Card First";
                    break;
                case 6:
                    strError = "Offset Error";
                    break;
                case 7:
                    strError = "Length Error";
                    break;
                case 8:
                    strError = "Pin Blocked";
                    break;
                case 9:
                    strError = "Pin Error";
                    break;
                case 10:
                    strError = "Key Blocked";
                    break;
                case 11:
                    strError = "Key Error";
                    break;
                case 12:
                    strError = "Id Out Of Range";
                    break;
                case 13:
                    strError = "Access Denied";
                    break;
                case 129:
                    strError = "T. No Reader";
                    break;
                case 130:
                    strError = "T. No Card Inserted";
                    break;
                case 131:
                    strError = "T. No Response";
                    break;
                case 132:
                    strError = "T. Unknown Card Type";
                    break;
                case 133:
                    strError = "T. Connect Card First";
                    break;
                case 139:
                    strError = "T. Key Blocked";
                    break;
                case 140:
                    strError = "T. Key Error";
                    break;
                case 141:
                    strError = "T. Out of range";
                    break;
                case 142:
                    strError = "T. Permission Error";
                    break;
                case 0xFF:
                    strError = "Error";
                    break;
                default:
                    strError = "Unknown Error";
                    break;
            }
            return strError;
        }

        private void SignerForm_Shown(object sender, EventArgs e)
        {
            // Sets TopMost again when the window first appears, keeping it above other windows
            // during signing.
            TopMost = true;
        }

        #endregion Method
    }
}
