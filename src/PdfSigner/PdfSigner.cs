/*
 * Provides a COM-registered Windows Forms control for certificate sign-in, PDF signing and
 * message-digest signing and verification, with most work handed to Certificate and SignerForm.
 * The constructor pings a host once to choose the server name and caches it in _SelectAddress.
 * Each certificate method copies that name into the static Certificate._SelectAddress just before
 * calling, so the last instance to call sets it for all. The PDF signing entry points reset
 * _SignResult to "false", normalise the file IDs to GUIDs through checkFileID, and only open a
 * configured SignerForm when every ID parses. RegisterClass and UnregisterClass add and remove the
 * registry entries COM hosts need to load the control.
 */
using System;
using System.Text;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Security.Policy;
using System.Security;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Windows.Forms;


namespace Com.Dalbero.Ca.Esign.PdfSigner
{
    /// <summary>
    /// eSignX引擎主入程序，主要接收3個參數：
    /// 1.fileIds：表示文件id集，支持多文件簽署，采用逗號分割；
    /// 2.fields:表示簽名域集,採用格式為:(240,150,150,400,第1頁)表示簽署域在第1頁(由上到下，由左到右)的260,150,150,400這塊區域內。如果不指定區域則採用原pdf差文件中定義的flag區域。採用多文件簽署時，每個區域用昏號分割，和fielIds順序對應。
    /// 3.certName：表示簽署時需要用到的證書名
    /// </summary>
    [System.Runtime.InteropServices.Guid("03F33902-CCCA-4644-9617-6BB5A1C57831")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ProgId("Com.Dalbero.Ca.Esign.PdfSigner")]
    public class PdfSigner : System.Windows.Forms.UserControl, IObjectSafety 
    {
        /// <summary>
        /// Designer component container; InitializeComponent here never assigns it, so Dispose
        /// skips it while it stays null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Releases the component container only on an explicit dispose, then lets the base control
        /// release its window and handles.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes the control to 10 by 10 pixels so it takes almost no room on the host page;
        /// Suspend/ResumeLayout batch the property changes into one layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "PdfSigner";
            this.Size = new System.Drawing.Size(10, 10);
            this.ResumeLayout(false);
        }
        
        public PdfSigner()
        {
            InitializeComponent();
           // The server choice is made once per instance and may block for up to the ping timeout;
           // every later call reuses this cached name.
           _SelectAddress = ServerIP();
        }

        

        #region IObjectSafety Members
        //返回對象可以接受的各種接口對象
        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Both outputs are set to zero, so no option bits are reported as supported or enabled
            // for any interface ID.
            pdwSupportedOptions = 0;
            pdwEnabledOptions = 0;
        }
        //用於通知一個對象使用何種接口
        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
        }
        #endregion
        //在注冊表中創建必要的Key
        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            StringBuilder sb = new StringBuilder(key);
            // The registration key arrives as a full path such as
            // "HKEY_CLASSES_ROOT\CLSID\{guid}"; removing the root prefix leaves "CLSID\{guid}",
            // which can be opened relative to Registry.ClassesRoot.
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");
            RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
            // An empty "Control" subkey under the class key is what marks the class as an ActiveX
            // control for hosts.
            RegistryKey ctrl = regKey.CreateSubKey("Control");
            ctrl.Close();
            RegistryKey inprocSvr32 = regKey.OpenSubKey("InprocServer32", true);
            // CodeBase tells COM where the assembly file lives, so it can be loaded even when it
            // is not in a shared location.
            inprocSvr32.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
            inprocSvr32.Close();
            regKey.Close();
        }
        //在程序反注冊時，清除創建的注冊表信息
        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");
            RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
            // Passing false means unregistering does not throw when the Control subkey is already
            // gone.
            regKey.DeleteSubKey("Control", false);
            RegistryKey inprocSvr32 = regKey.OpenSubKey("InprocServer32", true);
            // As above, a missing CodeBase value is ignored rather than raising an error.
            inprocSvr32.DeleteValue("CodeBase", false);
            inprocSvr32.Close();
            regKey.Close();
        }

        /// <summary>
        /// Returns the first host name when it answers an ICMP echo within the timeout, and the
        /// fallback host name on any other status or on any exception, such as a name that cannot
        /// be resolved.
        /// </summary>
        private string ServerIP()
        {
            #region 通過主域判斷網路聯「內「網還是外「網」
            string _IP;
            string sPingIP = "esign-ext.example";   
            Ping pingSender = new Ping();
            PingOptions options = new PingOptions();

            // Sends a 16-byte ASCII payload with the don't-fragment flag set.
            options.DontFragment = true;

            string data = "test data abcabc";

            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            // Timeout is in milliseconds, so a slow reply of more than 120 ms already counts as
            // unreachable.
            int timeout = 120;
            try
            {
                PingReply reply = pingSender.Send(sPingIP, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    _IP = sPingIP;
                }
                else
                {
                    _IP = "ca-int.example";
                }
            }
            catch
            {
                // Ping exceptions, for example a name resolution failure, are treated the same as
                // a failed reply.
                _IP = "ca-int.example";
            }
            return _IP;
            #endregion
        }

        /// <summary>
        /// 獲取失效列表
        /// </summary>
        public string SignErrorList
        {
            // The signing entry points never assign these list properties themselves; only
            // SignByName3 reads one of them, SignedList, after the dialog closes.
            get { return _SignErrorList; }
            set { _SignErrorList = value; }
        }
        /// <summary>
        /// 返回成功列表
        /// </summary>
        public string SignSuccessfulList
        {
            get { return _SignSuccessfulList; }
            set { _SignSuccessfulList = value; }
        }
        /// <summary>
        /// 獲取簽署成功列表
        /// </summary>
        public string SignedList
        {
            // SignByName3 expects semicolon-separated entries whose text after the last comma is a
            // file ID, as parsed by getAllSignSucessFullFileID.
            get { return _SignedList; }
            set { _SignedList = value; }
        }
        /// <summary>
        /// 返回結果集
        /// </summary>
        public string SignResult
        {
            // Reset to "false" at the start of SignByName, SignByName2, SignByName3 and
            // SignWithTimeStamp, so an aborted run reports failure.
            get { return _SignResult; }
            set { _SignResult = value; }
        }

        private string _SignErrorList;
        private string _SignSuccessfulList;
        private string _SignResult;
        private string _LastErrorMsg;
        /// <summary>
        /// Set by checkFileID and read straight after it; true only when every ID in the list
        /// parsed as a GUID.
        /// </summary>
        private bool _CheckFileID;
        private string _SignedList;

        /// <summary>
        /// Cached server host name from ServerIP, passed to SignerForm, Certificate and the web
        /// service URL.
        /// </summary>
        private string _SelectAddress;

        /// <summary>
        /// 最後發生的錯誤
        /// </summary>
        public string LastErrorMsg
        {
            get { return _LastErrorMsg; }
            set { _LastErrorMsg = value; }
        }
        #region 存儲日志設定
        /// <summary>
        /// With its initial value "0", saveOperationLog returns at once and writes nothing.
        /// </summary>
        private string _SelectRunLog = "0"; 
        // 存儲日志設定:0不保存,1保存
        #endregion

        /// <summary>
        /// 測試使用的驗證方法。
        /// </summary>
        public void Test()
        {
            // Shows an unconfigured SignerForm modally, with no Signer, address or log setting
            // assigned.
            SignerForm sf = new SignerForm();
            
            sf.ShowDialog();
        }
        /// <summary>
        /// 登入用戶的數字證書
        /// </summary>
        public string SignIn()
        {
            string certName =null;
            try
            {
                // Certificate reads the address from a static field, so it must be set before each
                // call.
                Certificate._SelectAddress = _SelectAddress;
                certName = Certificate.SignIn();
            }
            catch (Exception e)
            {
                // Any failure is shown to the user and swallowed, so the caller gets null instead
                // of an exception.
                System.Windows.Forms.MessageBox.Show("讀取憑證相關信息失敗!" + e.Message, "eSignX簽核引擎友情提醒--憑證錯誤", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            return certName;
        }

        /// <summary>
        /// 登入用戶的數字證書
        /// </summary>
        public string SignInNew()
        {
            string certName = null;
            try
            {
                Certificate._SelectAddress = _SelectAddress;
                certName = Certificate.SignInNew();

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("讀取憑證相關信息失敗!" + e.Message, "eSignX簽核引擎友情提醒--憑證錯誤", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            return certName;
        }

        /// <summary>
        /// 登入用戶的數字證書
        /// </summary>
        public string SignInNew2(string Realname)
        {
            string certName = null;
            try
            {
                Certificate._SelectAddress = _SelectAddress;
                // Surrounding whitespace is trimmed; a null Realname throws here, lands in the
                // catch, shows the message box and yields null.
                certName = Certificate.SignInNew2(Realname.TrimEnd().TrimStart());

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("讀取憑證相關信息失敗!" + e.Message, "eSignX簽核引擎友情提醒--憑證錯誤", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            return certName;
        }

        /// <summary>
        /// 登入用戶的數字證書
        /// </summary>
        public string SignInNew3(string Realname,string Issuer)
        {
            string certName = null;
            try
            {
                Certificate._SelectAddress = _SelectAddress;
                // Issuer is passed through untrimmed, unlike Realname.
                certName = Certificate.SignInNew3(Realname.TrimEnd().TrimStart(), Issuer);

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("讀取憑證相關信息失敗!" + e.Message, "eSignX簽核引擎友情提醒--憑證錯誤", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            return certName;
        }

        /// <summary>
        /// 數字簽名方法。
        /// </summary>
        /// <param name="fileIds">需要簽署的文件Id，採用中名分割「，」，比如:3fde5e70-8205-424e-9ab7-c5443025b746,a7fe6f5e-d0c2-4011-948a-1cb536b874fd</param>
        /// <param name="fileds">簽名區域設定，採用格式為:(260,150,400,400,第2頁|260,150,400,400,第1頁)表示簽署域在第1頁(由上到下，由左到右)的260,150,400,400這塊區域內。如果不指定區域則採用原pdf差文件中定義的flag區域。採用多文件簽署時，每個區域用昏號分割，和fielIds順序對應。fields和fileIds先後順序對應，比如d9632e89-7cd2-406d-9630-9e77b3ca8605-E-Mail.pdf的簽章欄位為(175,65,290,135,第1頁)|(430,65,545,135,第1頁)|(760,40,910,110,第1頁)，000001-150630-90845274-0101-灣建資材質量 -AV-B-2.pdf的簽章欄位為(48,655,160,710,第1頁)|(330,655,440,710,第1頁)|(675,655,790,710,第1頁)，則fields="(175,65,290,135,第1頁)|(430,65,545,135,第1頁)|(760,40,910,110,第1頁),(48,655,160,710,第1頁)|(330,655,440,710,第1頁)|(675,655,790,710,第1頁)"</param>
        /// <param name="CertName">需要調用的證書名，如果為「」,如果有多張證書，則調用選擇證書的UI界面，如果只有一張證書，則默認調用該證書</param>
        /// <returns>成功返回"True",失敗返回"false"</returns>
        public string SignByName(string fileIds,string fields, string CertName)
        {
            // Pre-set so that invalid IDs, or a dialog that ends without changing it, yield
            // "false".
            this._SignResult = "false";

            SignerForm master = new SignerForm();
            master.Signer = this;
            master.SelectAddress = this._SelectAddress;
            master.SelectRunLog = this._SelectRunLog;

            fileIds = checkFileID(fileIds);

            if (this._CheckFileID)
            {
                bool run = true;
                // A null CertName throws here, outside any try, so the exception reaches the COM
                // caller; run tells whether the dialog should be shown.
                master.SignByName(fileIds,fields,CertName.TrimEnd().TrimStart(),out run);

                if (run)
                    master.ShowDialog();
                else
                    master.Dispose();


            }
            return this._SignResult;
        }

        private string NeedUpdateVersion(string sCallServer)
        {
            YiDongService bll = new YiDongService(sCallServer);
            string sData = bll.getAppVerInfo("EsignX");
            if (!string.IsNullOrEmpty(sData))
            {
                //先進行解碼
                byte[] bytes = Convert.FromBase64String(sData);
                // Decodes with the system's default ANSI code page, so the server's bytes must use
                // that encoding.
                string sVerInfo = System.Text.Encoding.Default.GetString(bytes);
                if (string.IsNullOrEmpty(sVerInfo)) { return ""; }
                string[] tmp;
                tmp = sVerInfo.Split(',');
                if (tmp.Length != 3) { return ""; }

                //讀取當前版本號
                Assembly myAssembly = Assembly.GetExecutingAssembly();
                AssemblyName myAssemblyName = myAssembly.GetName();
                //不判斷主版本號直接進行匹配版本號包括修改號
                System.Version myVersion = myAssemblyName.Version;
                // A server version of "1.0.0" always means no update, whatever the local version
                // is.
                if (tmp[0] == "1.0.0") { return ""; }
                // Only Major.Minor.Build are compared; the revision number is ignored.
                string sMyVersion = myVersion.Major + "." + myVersion.Minor + '.' + myVersion.Build ;
                if (tmp[0] !=sMyVersion)
                {
                    //返回更新url
                    return tmp[1]; 
                }
            }
            return "";
        }

        /// <summary>
        /// 數字簽名方法。
        /// </summary>
        /// <param name="fileIds">需要簽署的文件Id，採用中名分割「，」，比如:3fde5e70-8205-424e-9ab7-c5443025b746,a7fe6f5e-d0c2-4011-948a-1cb536b874fd</param>
        /// <param name="fileds">簽名區域設定，採用格式為:(260,150,400,400,第2頁|260,150,400,400,第1頁)表示簽署域在第1頁(由上到下，由左到右)的260,150,400,400這塊區域內。如果不指定區域則採用原pdf差文件中定義的flag區域。採用多文件簽署時，每個區域用昏號分割，和fielIds順序對應。fields和fileIds先後順序對應，比如d9632e89-7cd2-406d-9630-9e77b3ca8605-E-Mail.pdf的簽章欄位為(175,65,290,135,第1頁)|(430,65,545,135,第1頁)|(760,40,910,110,第1頁)，000001-150630-90845274-0101-灣建資材質量 -AV-B-2.pdf的簽章欄位為(48,655,160,710,第1頁)|(330,655,440,710,第1頁)|(675,655,790,710,第1頁)，則fields="(175,65,290,135,第1頁)|(430,65,545,135,第1頁)|(760,40,910,110,第1頁),(48,655,160,710,第1頁)|(330,655,440,710,第1頁)|(675,655,790,710,第1頁)"</param>
        /// <param name="CertName">需要調用的證書名，如果為「」,如果有多張證書，則調用選擇證書的UI界面，如果只有一張證書，則默認調用該證書</param>
        /// <returns>成功返回"True",失敗返回"false"</returns>
        public string SignByName2(string fileIds, string fields, string certName, string certFilter)
        {
            // Same flow as SignByName, plus a certificate filter, logging, and distinct return
            // values for the not-run and bad-ID cases.
            saveOperationLog(" Begin SignByName2 certName:'" + certName + "' fileIds:" + fileIds + " fields:" + fields);
            this._SignResult = "false";
            SignerForm master = new SignerForm();
            master.Signer = this;
            master.SelectAddress = this._SelectAddress;
            master.SelectRunLog = this._SelectRunLog;

            fileIds = checkFileID(fileIds);

            if (this._CheckFileID)
            {
                bool run = true;
                master.SignByName(fileIds, fields, certName.TrimEnd().TrimStart(), certFilter, out run);

                if (run)
                    master.ShowDialog();                    
                 else
                {
                    master.Dispose();
                    // An empty string tells the caller the dialog was not shown, as distinct from
                    // "false" for bad IDs or a failed signing.
                    return "";
                    
                }
            }
            else
            {
                // Unlike SignByName, invalid IDs here show a second message box after
                // checkFileID's own.
                MessageBox.Show("PDF ID規則匹配失敗!", "eSignX簽核引擎友情提醒--輸入參數錯誤", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return "false";

            }
            saveOperationLog(" End SignByName2 certName:'" + certName + "' fileIds:" + fileIds + " fields:" + fields);
            return this._SignResult;                       
        }
        /// <summary>
        /// 帶簡繁體訪問介面
        /// </summary>
        /// <param name="fileIds"></param>
        /// <param name="fields"></param>
        /// <param name="certName"></param>
        /// <param name="certFilter"></param>
        /// <param name="ServerID"></param>
        /// <param name="CaseNo"></param>
        /// <returns></returns>
        public string SignByName3(string fileIds, string fields, string certName, string certFilter, string ServerID,string CaseNo)
        {
            // Every exception in this method, including parameter and parsing errors, is turned
            // into a null return.
            try
            {
                this._SignResult = "false";
                SignerForm master = new SignerForm();
                master.Signer = this;
                master.SelectAddress = this._SelectAddress;
                master.SelectRunLog = this._SelectRunLog;

                fileIds = checkFileID(fileIds);

                if (this._CheckFileID)
                {
                    bool run = true;
                    saveOperationLog(" begin SignByName certName:'" + certName + "' fileIds:" + fileIds + " fields:" + fields + " ServerID:" + ServerID + " CaseNo:" + CaseNo);
                    master.SignByName(fileIds, fields, certName.TrimEnd().TrimStart(), certFilter, out run);

                    if (run)
                        master.ShowDialog();
                    else
                    {
                        master.Dispose();
                        // Returns null when the form decides not to run, the same value as an
                        // exception.
                        return null;
                    }
                }
                else
                {
                    MessageBox.Show("PDF ID規則匹配失敗!", "eSignX簽核引擎友情提醒--輸入參數錯誤", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return "false";

                }
                // A null SignedList throws inside getAllSignSucessFullFileID and ends in the
                // catch, which returns null.
                string sSUCID = getAllSignSucessFullFileID(this.SignedList);
                string[] sSUCIDArray = sSUCID.Split(',');
                string[] sServerIDArray = ServerID.Split(',');
                // Successful IDs, server IDs and case numbers are paired by position, so ServerID
                // and CaseNo need at least as many entries as there are successful IDs; if they
                // have fewer, the index throws and null is returned.
                string[] sCaseNoIDArray = CaseNo.Split(',');

                //回圈更新:
                if (sSUCIDArray.Length > 0 && (!string.IsNullOrEmpty(ServerID) && !string.IsNullOrEmpty(CaseNo)))
                {
                    for (int i = 0; i < sSUCIDArray.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(sSUCIDArray[i]))
                        {
                            // Example: successful IDs "a,b", ServerID "s1,s2" and CaseNo "c1,c2"
                            // lead to the calls (a,s1,c1) and (b,s2,c2).
                            if (!UpdateApprovedData(sSUCIDArray[i], sServerIDArray[i], sCaseNoIDArray[i]))
                            {
                                // Removes every occurrence of that ID's text from the result but
                                // keeps its commas, so a failed update for "b" in "a,b" returns
                                // "a,".
                                sSUCID = sSUCID.Replace(sSUCIDArray[i], "");
                            }
                        }

                    }
                }

                return sSUCID;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// 简体繁體訪問，如果未訪問成功不返回值
        /// </summary>
        /// <param name="fileIds"></param>
        /// <param name="fields"></param>
        /// <param name="certName"></param>
        /// <param name="certFilter"></param>
        /// <returns></returns>
        public string SignByName4(string fileIds, string fields, string certName, string certFilter)
        {
            // Starts the signing form without waiting for it and returns one of three status
            // strings instead of the signing result.
            saveOperationLog(" Begin SignByName4 certName:'" + certName + "' fileIds:" + fileIds + " fields:" + fields);
            this._SignResult = "false";
            SignerForm master = new SignerForm();
            master.Signer = this;
            master.SelectAddress = this._SelectAddress;
            master.SelectRunLog = this._SelectRunLog;

            fileIds = checkFileID(fileIds);

            if (this._CheckFileID)
            {
                bool run = true;
                master.SignByName(fileIds, fields, certName.TrimEnd().TrimStart(), certFilter, out run);

                if (run)
                {
                    // The form is shown at zero size and hidden at once, so it is created and
                    // loaded but never seen, and the call returns without waiting for it to close.
                    master.Width = 0;
                    master.Height = 0;
                    master.Visible = false;
                    master.Show();
                    master.Hide();
                    
                    
                }
                else
                {
                    master.Close();
                    // "form has run" is returned when SignerForm reports that it should not run.
                    return "form has run";
                }
                
            }
            else
            {
                saveOperationLog("PDF ID規則匹配失敗!");
                // Invalid IDs are only logged here, not shown, and "ID Error" is returned.
                return "ID Error";

            }
            saveOperationLog(" End SignByName2 certName:'" + certName + "' fileIds:" + fileIds + " fields:" + fields);
            // "true" only means the form was started; it says nothing about whether signing
            // succeeded.
            return "true";
        }

        /// <summary>
        /// 1.簡體繁體增加時間紀錄,2.回傳簽署成功的ID
        /// </summary>
        /// <param name="fileIds"></param>
        /// <param name="fields"></param>
        /// <param name="certName"></param>
        /// <param name="certFilter"></param>
        /// <returns></returns>
        public string SignWithTimeStamp(string fileIds, string fields, string certName, string certFilter, string timestamp)
        {
            // Unlike the other entry points, this one does not pass the log setting to the form
            // and does not trim certName; the timestamp goes straight through to SignerForm.
            this._SignResult = "false";
            SignerForm master = new SignerForm();
            master.Signer = this;
            master.SelectAddress = this._SelectAddress;
            fileIds = checkFileID(fileIds);

            if (this._CheckFileID)
            {
                bool run = true;
                master.SignByName(fileIds, fields, certName, certFilter, timestamp, out run);

                if (run)
                    master.ShowDialog();
                else
                    master.Dispose();
            }
            return this._SignResult;
        }

        /// <summary>
        /// 數字證書的下載和安裝
        /// </summary>
        /// <param name="userNo">員工號</param>
        /// <param name="pwd">密碼</param>
        /// <returns>成功返回true，失敗返回false。</returns>
        public bool installCert(string userNo, string pwd)
        {
            Certificate._SelectAddress = _SelectAddress;
            // Returns exactly what downCert reports; exceptions from downCert are not caught.
            if (Certificate.downCert(userNo, pwd))
                return true;
            return false;
        }
        /// <summary>
        /// The message's SHA-256 digest in base64: what the SignMsgHash methods sign and VerifyMsgHashStr compares.
        /// </summary>
        private static string MsgHashCode(string msg)
        {
            return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(msg)));
        }
        /// <summary>
        /// 一般訊息摘要的簽章方法。
        /// </summary>
        /// <param name="msg">需要簽署的訊息</param>
        /// <returns>返回為序列化為base64string簽名結果集</returns>
        /// <returns>返回為序列化為base64string的SignedCms對象，調用該返回結果集需要反序列化為SignedCms對象，才能獲得相關簽名信息。</returns>
        public string SignMsgHash(string msg)
        {
            // What gets signed is the UTF-8 bytes of the base64 digest text, not the message
            // itself, so verification must recompute the same text.
            byte[] contentBytes = Encoding.UTF8.GetBytes(MsgHashCode(msg));
            byte[] bytes = Certificate.SignMsg(contentBytes);
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// 一般訊息摘要的簽章方法。
        /// </summary>
        /// <param name="msg">需要簽署的訊息</param>
        /// <returns>返回為序列化為base64string簽名結果集</returns>
        /// <returns>返回為序列化為base64string的SignedCms對象，調用該返回結果集需要反序列化為SignedCms對象，才能獲得相關簽名信息。</returns>
        public string SignMsgHash2(string msg, string Realname)
        {
            byte[] contentBytes = Encoding.UTF8.GetBytes(MsgHashCode(msg));
            // Same as SignMsgHash, but Realname goes to Certificate untrimmed to choose the
            // certificate.
            byte[] bytes = Certificate.SignMsg2(contentBytes, Realname);
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// 一般訊息摘要的簽章方法。
        /// </summary>
        /// <param name="msg">需要簽署的訊息</param>
        /// <returns>返回為序列化為base64string簽名結果集</returns>
        /// <returns>返回為序列化為base64string的SignedCms對象，調用該返回結果集需要反序列化為SignedCms對象，才能獲得相關簽名信息。</returns>
        public string SignMsgHash3(string msg, string Realname, string Issuer)
        {
            byte[] contentBytes = Encoding.UTF8.GetBytes(MsgHashCode(msg));
            byte[] bytes = Certificate.SignMsg3(contentBytes, Realname, Issuer);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// 一般訊息摘要的簽章驗證方法。
        /// </summary>
        /// <param name="encodedSignedCms">需要驗章的訊息序列化為base64string後的字符串</param>
        /// <param name="origMsgs">經過base64string反序列化的訊息</param>
        /// <returns>驗證成功返回true，失敗返回false。</returns>
        public bool VerifyMsgHash(string encodedSignedCms, out string origMsgs)
        {

            string retMsg = string.Empty;

            // A malformed base64 input throws a FormatException, which is not caught.
            if (Certificate.VerifyMsg(System.Convert.FromBase64String(encodedSignedCms), out retMsg))
            {
                origMsgs = retMsg;
                return true;
            }
            // On a failed verification the out value is null, not an empty string.
            origMsgs = null;
            return false;

        }

        /// <summary>
        /// 一般訊息摘要的簽章驗證方法。
        /// </summary>
        /// <param name="encodedSignedCms">需要驗章的訊息序列化為base64string後的字符串</param>
        /// <param name="origMsgs">經過base64string反序列化的訊息</param>
        /// <returns>驗證成功返回true，失敗返回false。</returns>
        public string VerifyMsgHashStr(string encodedSignedCms,string Msg)
        {

            string retMsg = string.Empty;

            // Three outcomes: "False" when verification fails, "Error" when the embedded digest
            // differs from Msg's digest, otherwise the verified text with its digest entry
            // removed.
            if (Certificate.VerifyMsg(System.Convert.FromBase64String(encodedSignedCms), out retMsg))
            {
                string hashcodestr = string.Empty;
                // The verified text is read as comma-separated "key=value" parts; a base64 digest
                // never contains a comma, so splitting cannot cut the digest apart. If several
                // MsgHashCode parts exist, the last one wins.
                string[] retParts = retMsg.Split(',');
                for(int i = 0; i < retParts.Length;i++){
                    if (retParts[i].StartsWith("MsgHashCode="))
                    {
                        hashcodestr = retParts[i].Replace("MsgHashCode=", "");
                    }
                }
                // With no MsgHashCode part, hashcodestr stays empty and never equals a real
                // 44-character SHA-256 digest, so the result is "Error".
                if (MsgHashCode(Msg) == hashcodestr)
                {
                    // Example: "MsgHashCode=H,k=v" with a matching H gives "k=v"; the entry is
                    // removed only where a comma follows it.
                    retMsg = retMsg.Replace("MsgHashCode="+ hashcodestr+",","");
                }
                else
                {
                    retMsg = "Error";
                }
                return retMsg;
            }
            retMsg = "False";
            return retMsg;

        }

        #region "檢查簽核參數是否符合GUID規則"

        /// <summary>
        /// 檢查簽核參數是否符合GUID規則，如果不符合則彈出Message
        /// </summary>
        /// <param name="fileIds"></param>
        /// <returns></returns>
        private string checkFileID(string fileIds)
        {
            // Leading and trailing commas are ignored, but an empty entry inside the list, as in
            // "a,,b", fails GUID parsing; a null fileIds throws here, outside the try.
            string[] ids = fileIds.TrimStart(',').TrimEnd(',').Split(',');
            string re_fileIds = null;
            this._CheckFileID = false;
            try
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    // The greedy leading ".*" makes the capture the last GUID-shaped run in each
                    // entry, so "X-3FDE5E70-8205-424E-9AB7-C5443025B746.pdf" becomes the bare
                    // GUID; an entry with no GUID is left unchanged and then fails to parse.
                    string str = Regex.Replace(ids[i], @".*([\dA-Fa-f]{8}-[\dA-Fa-f]{4}-[\dA-Fa-f]{4}-[\dA-Fa-f]{4}-[\dA-Fa-f]{12}).*", @"$1", RegexOptions.IgnoreCase);
                    Guid gid = new Guid(str);
                    // Guid.ToString gives the lowercase hyphenated form, so the IDs passed on are
                    // normalised whatever case the caller used.
                    re_fileIds += (re_fileIds == null) ? gid.ToString() : ("," + gid.ToString());
                }
                // Reached only when every entry parsed; one bad entry leaves the flag false, even
                // though earlier IDs may already be in re_fileIds.
                this._CheckFileID = true;
            }
            catch (Exception ex)
            {
                // The parse error text is shown with "GUID" replaced by the parameter's label, and
                // the partial list is still returned.
                System.Windows.Forms.MessageBox.Show("簽核文件參數錯誤:'" + fileIds + "'\n" + ex.Message.Replace("GUID", "簽核文件參數"), "eSignX簽核引擎友情提醒--調用eSignX參數錯誤");

            }
            if (re_fileIds == null)
                return null;
            return re_fileIds.TrimStart(',').TrimEnd(',');
        }
        /// <summary>
        /// 返回所有簽核成功的文件ID，用逗號分割
        /// </summary>
        /// <param name="signSuccessFullInfo"></param>
        /// <returns></returns>
        private String getAllSignSucessFullFileID(string signSuccessFullInfo)
        {
            string re = "";
            // Example: "p,q,id1;p,q,id2;" gives "id1,id2"; an entry with no comma is returned
            // whole, since LastIndexOf gives -1 and the substring starts at 0.
            string[] linesInfo = signSuccessFullInfo.TrimEnd(';').Split(';');
            for (int i = 0; i < linesInfo.Length; i++)
            {
                re = i == 0 ? linesInfo[i].Substring(linesInfo[i].LastIndexOf(',') + 1) : re + "," + linesInfo[i].Substring(linesInfo[i].LastIndexOf(',') + 1);

            }
            return re;
        }

        public bool UpdateApprovedData(string sFileID, string sServerID, string sCaseNo)
        {
            try
            {
                // The service URL is plain HTTP on the cached host; any failure, including a
                // network or SOAP error, is reported as false.
                ESignWSE NetWebServerToESign = new ESignWSE("http://" + _SelectAddress + "/ESignWSE/esignwse.asmx");
                // Uses the system default proxy so the call works through the same proxy settings
                // as other web requests.
                NetWebServerToESign.Proxy = WebRequest.DefaultWebProxy;
                return NetWebServerToESign.UpdateApprovedData(sFileID, sServerID, sCaseNo);

                
            }
            catch (Exception)
            {
				return false;
            }
        }

        private bool checkIPandPort(string sIP)
        {
            // Checks only TCP port 80 and tells the user to contact IT when it cannot be reached.
            if (canconnected(sIP, 80))
            {
                return true;
            }
            System.Windows.Forms.MessageBox.Show("請聯繫所在部門IT人員,檢查確認您是否可以正常訪問:" + sIP + ",端口:80", "eSignX簽核引擎友情提醒--", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            return false;

        }
        /// <summary>
        /// 判斷是否能連接
        /// </summary>
        private bool canconnected(string sIP, int sPort)
        {
            bool val = true;
            System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
            try
            {

                // Connect blocks until the connection is made or the socket fails, so an
                // unreachable host can stall the caller.
                client.Connect(sIP, sPort);
            }
            catch (Exception)
            {
                val = false;
            }
            finally
            {
                // The client is closed on both paths, so a failed probe does not leave a socket
                // open.
                client.Close();
            }
            return val;
        }
        #endregion

        #region "日志操作"
        public void saveOperationLog(string msg)
        {
            if (_SelectRunLog== "0")
            {
                return;
            }
            try
            {
                // Changes the current directory for the whole host process, which shifts any
                // relative paths used elsewhere in it.
                Environment.CurrentDirectory = (System.Environment.GetFolderPath(Environment.SpecialFolder.Personal));

                string folderpath = Environment.CurrentDirectory + "\\eSignCloud\\";
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }
                string log = "";

                // One file per day, named "yyyyMMdd_R.Log", in the eSignCloud folder; lines are
                // appended.
                string path = string.Format("{0:yyyyMMdd}", DateTime.Now) + "_R.Log";
                StreamWriter sw = new StreamWriter(folderpath + path, true);
                // The pattern writes milliseconds, then four fractional-second digits after a
                // space.
                log = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff ffff}", DateTime.Now) + ": " + msg;
                sw.WriteLine(log);
                sw.Close();
            }
            catch (Exception)
            {

            }
        }
        #endregion

        /// <summary>
        /// 安裝新證書
        /// </summary>
        /// <returns></returns>
        public string UpdateCertificate(string sSerialNumber)
        {
            // All the certificate maintenance calls below set the shared static address first and
            // then return Certificate's result unchanged.
            Certificate._SelectAddress = _SelectAddress;
            return Certificate.UpdateCertificate(sSerialNumber);
            
        }
        /// <summary>
        /// 安裝新證書
        /// </summary>
        /// <returns></returns>
        public string UpdateSelectedCert()
        {
            Certificate._SelectAddress = _SelectAddress;
            return Certificate.UpdateSelectedCert();
        }

        /// <summary>
        /// 獲取證書相關信息
        /// </summary>
        /// <returns></returns>
        public string GetUserCertsInfo()
        {
            Certificate._SelectAddress = _SelectAddress;
            return Certificate.GetUserCertsInfo();
        }

        /// <summary>
        /// 安裝證書相關信息
        /// </summary>
        /// <param name="sParm">傳入參數用「」表示，第一個參數為員工號，第二個參數為員工信箱，第三個參數為員工姓名(繁體)</param>
        /// <returns></returns>
        public string InstallCertsInfo(string empno,string mail,string realname)
        {
            Certificate._SelectAddress = _SelectAddress;
            // The three values are passed positionally as employee number, mail and real name; no
            // check is made here.
            return Certificate.ImportCertInfo(empno , mail , realname);
        }
    }
}
