/*
 * Shows a dialog that runs a folder check for one account on a background worker and reports its
 * progress. The Account property must be set before the form loads. Load counts the folder's
 * objects to size the progress bar and starts the worker with the account. The worker subscribes
 * to the folder's progress event, runs the check between start and end log entries, and stores the
 * log file path. Each event bumps a shared counter that becomes the bar value, and completion
 * shows the log path only on success before closing the form.
 */
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

using DocabDbControl.Common;
using DocabDbControl.Logic;
using DocabDbControl.Model;

namespace DocabDbControl.Forms
{
    public class CheckProgress : Form
    {
        /// <summary>
        /// Read by Load without a null check, so it must be assigned before the form is shown.
        /// </summary>
        private DocabAccount account;
        /// <summary>
        /// Counts progress events and is reported as the bar value, so it runs from 0 up to the
        /// object count set as Maximum.
        /// </summary>
        private int checkCount;
        /// <summary>
        /// Set on the worker thread after a successful check and read by the completion handler
        /// only when the result is true.
        /// </summary>
        private string logfilePath;

        private ProgressBar progressBar1;
        private Label labTitle;
        private Label labProgress;
        private BackgroundWorker backgroundWorker1;

        private IContainer components = null;

        public DocabAccount Account
        {
            get { return account; }
            set { account = value; }
        }

        public CheckProgress()
        {
            InitializeComponent();
        }

        private void CheckProgress_Load(object sender, EventArgs e)
        {
            this.Text = Properties.Resources.AppName + " " + this.Text;
            labTitle.Text = string.Format("{0} のどこでもキャビネットフォルダーデータ一覧を出力しています。\r\nコンピューターの電源を切らないでください。", account.UserId);

            checkCount = 0;
            progressBar1.Value = 0;
            progressBar1.Minimum = 0;
            try
            {
                DocabDirectory docabDir = new DocabDirectory(account.DocabDirectory);
                // On failure a message is shown and the form closes before the worker starts.
                progressBar1.Maximum = docabDir.GetObjectCount();
            }
            catch (Exception ex)
            {
                string msg = "どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。"
                    + string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace);
                MessageBox.Show(msg, Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Close();
                return;
            }

            backgroundWorker1.RunWorkerAsync(account);
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Stays false until the very end, so every early return or caught exception makes the
            // completion handler skip the success message.
            e.Result = false;
            try
            {
                // Disposing closes the log file, but the single Log instance stays, so a later
                // Write opens a new file.
                using (Log log = Log.CreateInstance())
                {
                    DocabAccount docabAccount = (DocabAccount)e.Argument;

                    DocabDirectory docabDir = null;
                    try
                    {
                        docabDir = new DocabDirectory(docabAccount.DocabDirectory);
                    }
                    catch (Exception ex)
                    {
                        string msg = "どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。";
                        log.Write(msg, ex);
                        MessageBox.Show(msg + "\r\n詳細はログを確認してください。", Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    log.Write(docabAccount.UserId);
                    log.WriteStepStartLog("データ一覧出力");
                    try
                    {
                        // Subscribed before the check starts so that every object's event reaches
                        // the counter.
                        docabDir.CheckProgressChanged += new EventHandler(docabDir_CheckProgressChanged);
                        docabDir.CheckDocabDirectory();
                    }
                    catch (Exception ex)
                    {
                        string msg = "どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。";
                        log.Write(msg, ex);
                        log.WriteStepEndLog("データ一覧出力", false);
                        MessageBox.Show(msg + "\r\n詳細はログを確認してください。", Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    log.WriteStepEndLog("データ一覧出力", true);

                    // LogFile holds the name of the file opened by the writes above.
                    logfilePath = Path.GetFullPath(Path.Combine(log.LogDir, log.LogFile));

                    Thread.Sleep(1000);
                    e.Result = true;
                }
            }
            catch (Exception ex)
            {
                string msg = "どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。"
                    + string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace);
                MessageBox.Show(msg, Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void docabDir_CheckProgressChanged(object sender, EventArgs e)
        {
            checkCount++;
            // Raised on the worker thread; ReportProgress hands the count to the UI thread, e.g.
            // the third event sets the bar to 3.
            backgroundWorker1.ReportProgress(checkCount, null);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
            {
                ProgressData data = (ProgressData)e.UserState;
                progressBar1.Value = data.ProgressPercentage;
            }
            else
            {
                // The count goes in as is, so it must stay within the Maximum set in Load.
                progressBar1.Value = e.ProgressPercentage;
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                string msg = string.Format("どこでもキャビネットフォルダーのデータ一覧出力が完了しました。\r\n\r\nチェック内容を以下のファイルに出力しました。\r\n\r\n{0}", logfilePath);
                MessageBox.Show(msg, Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the bar value 30 and the sample title text are replaced in Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new ProgressBar();
            this.labTitle = new Label();
            this.labProgress = new Label();
            this.backgroundWorker1 = new BackgroundWorker();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(12, 54);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(376, 23);
            this.progressBar1.TabIndex = 0;
            this.progressBar1.Value = 30;
            // 
            // labTitle
            // 
            this.labTitle.Location = new Point(12, 9);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new Size(373, 42);
            this.labTitle.TabIndex = 1;
            this.labTitle.Text = "User1 のどこでもキャビネットフォルダーデータ一覧を出力しています。コンピューターの電源を切らないでください。";
            // 
            // labProgress
            // 
            this.labProgress.AutoSize = true;
            this.labProgress.Location = new Point(12, 80);
            this.labProgress.Name = "labProgress";
            this.labProgress.Size = new Size(143, 12);
            this.labProgress.TabIndex = 2;
            this.labProgress.Text = "データ一覧を出力しています...";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // CheckProgress
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(400, 102);
            this.ControlBox = false;
            this.Controls.Add(this.labProgress);
            this.Controls.Add(this.labTitle);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CheckProgress";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DB更新ツール";
            this.Load += new EventHandler(this.CheckProgress_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Carries a bar value and a message as the worker's user state; the value goes straight
        /// into the bar.
        /// </summary>
        internal class ProgressData
        {
            private int progressPercentage;
            private string progressMessage;

            public int ProgressPercentage
            {
                get { return progressPercentage; }
            }

            public string ProgressMessage
            {
                get { return progressMessage; }
            }

            public ProgressData(int progressPercentage, string progressMessage)
            {
                this.progressPercentage = progressPercentage;
                this.progressMessage = progressMessage;
            }
        }
    }
}
