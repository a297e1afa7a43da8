/*
 * Runs the database update for one account on a BackgroundWorker while a modal dialog shows
 * progress. Account must be set before ShowDialog, because Load reads it and passes it to the
 * worker. DoWork calls UpdateDatabase, which runs eight steps in a fixed order through RunStep.
 * Each step reports its percentage and name to ProgressChanged on the UI thread. On success
 * logfilePath is filled and shown by RunWorkerCompleted. On any failure DoWork shows the error
 * itself, and the form closes without the completion message.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using DocabDbControl.Common;
using DocabDbControl.Logic;
using DocabDbControl.Model;

namespace DocabDbControl.Forms
{
    public class Progress : Form
    {
        /// <summary>ステップ数</summary>
        private const int STEP_COUNT = 8;

        private DocabAccount account;
        /// <summary>
        /// Written on the worker thread and read in RunWorkerCompleted, which runs only after
        /// DoWork has returned.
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

        public Progress()
        {
            InitializeComponent();
        }

        private void Progress_Load(object sender, EventArgs e)
        {
            this.Text = Properties.Resources.AppName + " " + this.Text;
            // Throws NullReferenceException here if Account was not set before the form was shown.
            labTitle.Text = string.Format("{0} のどこでもキャビネットのDB更新を行っています。\r\nコンピューターの電源を切らないでください。", account.UserId);

            progressBar1.Value = 0;
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 100;

            // The account is handed to the worker as its argument, and DoWork reads it from
            // e.Argument.
            backgroundWorker1.RunWorkerAsync(account);
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Starts as false so that every caught failure leaves false. Both catch blocks
            // together catch every exception, so e.Error stays null and RunWorkerCompleted can
            // read e.Result.
            e.Result = false;
            try
            {
                logfilePath = this.UpdateDatabase((DocabAccount)e.Argument);

                // Keeps the final 100% "DB更新が完了しました" report on screen for at least a second before
                // the dialog closes.
                Thread.Sleep(1000);
                e.Result = true;
            }
            catch (EscapedDirectoryException ex)
            {
                MessageBox.Show(ex.Message, Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            catch (Exception ex)
            {
                string msg = "DB更新中にエラーが発生しました。詳細はログを確認してください。"
                    + string.Format("\r\n\r\n{0}", ex.Message);
                MessageBox.Show(msg, Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// DB更新を行う
        /// クライアントを停止してからフォルダを退避し、オブジェクトDBを作り直してからクライアントを起動する
        /// </summary>
        /// <param name="docabAccount">アカウント</param>
        /// <returns>ログファイルのパス</returns>
        public string UpdateDatabase(DocabAccount docabAccount)
        {
            // The event log source is set up before any step runs, so RunStep can write to the
            // event log when a step fails.
            Common.EventLog.CreateEventLogSource();
            // Disposing the log at the end of the using block also happens when a step throws.
            using (Log log = Log.CreateInstance())
            {
                log.Write(docabAccount.UserId);

                // Assigned inside step 1 and used by steps 4 to 6. If step 1 throws, RunStep
                // rethrows, so those steps never see null.
                DocabDirectory docabDir = null;
                this.RunStep(log, 0, "どこでもキャビネット停止", () => DocabService.Stop());
                this.RunStep(log, 1, "どこでもキャビネットフォルダー退避", () =>
                {
                    docabDir = new DocabDirectory(docabAccount.DocabDirectory);
                    docabDir.EscapeDirectory();
                });
                this.RunStep(log, 2, "オブジェクトDB削除", () => DocabObject.DeleteObjects(docabAccount));
                this.RunStep(log, 3, "オブジェクトDB更新", () =>
                {
                    // 負の戻り値はjobdataの削除が失敗しロールバックされたことを表す
                    if (DocabObject.UpdateObjects(log, docabAccount) < 0)
                    {
                        throw new ApplicationException("オブジェクトDBのjobdataを削除できませんでした。");
                    }
                });
                this.RunStep(log, 4, "どこでもキャビネットフォルダー再作成", () => docabDir.RecreateDirectory());
                this.RunStep(log, 5, "退避フォルダーデータ一覧出力", () => docabDir.CheckEscapedDirectory());
                this.RunStep(log, 6, "退避フォルダー整理", () => docabDir.CleanupEscapedDirectory());
                this.RunStep(log, 7, "どこでもキャビネット起動", () => DocabService.Start());
                backgroundWorker1.ReportProgress(100, new CheckProgress.ProgressData(100, "DB更新が完了しました"));

                // The returned absolute log path becomes logfilePath and appears in the completion
                // message.
                return Path.GetFullPath(Path.Combine(log.LogDir, log.LogFile));
            }
        }

        /// <summary>
        /// ステップを実行する
        /// 失敗した場合はログとイベントログに記録して例外を送出する
        /// </summary>
        private void RunStep(Log log, int step, string stepName, Action action)
        {
            // Integer division rounds down, for example step 3 gives 300 / 8 = 37.
            int percentage = step * 100 / STEP_COUNT;
            // Reported before the action runs, so the label names the step that is in progress.
            backgroundWorker1.ReportProgress(percentage, new CheckProgress.ProgressData(percentage, stepName));
            log.WriteStepStartLog(stepName);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                string msg = string.Format("DB更新の{0}中にエラーが発生しました。", stepName);
                log.Write(msg, ex);
                log.WriteStepEndLog(stepName, false);
                // 退避フォルダの例外はユーザ向けのメッセージなので警告とする
                if (ex is EscapedDirectoryException)
                {
                    Common.EventLog.WriteWarnLog(msg, ex);
                }
                else
                {
                    Common.EventLog.WriteErrorLog(msg, ex);
                }
                // Rethrowing ends UpdateDatabase, so no later step runs, including the restart in
                // step 7. DoWork then shows the message.
                throw;
            }
            // Reached only when the action returned normally.
            log.WriteStepEndLog(stepName, true);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every ReportProgress call in this form passes a CheckProgress.ProgressData as the
            // user state, which this cast requires.
            CheckProgress.ProgressData data = (CheckProgress.ProgressData)e.UserState;
            progressBar1.Value = data.ProgressPercentage;
            labProgress.Text = data.ProgressMessage + "...";
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                string msg = string.Format("どこでもキャビネットのDB更新が完了しました。\r\n\r\n処理内容を以下のファイルに出力しました。\r\n\r\n{0}", logfilePath);
                MessageBox.Show(msg, Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // Closes on both success and failure. With ControlBox off, this is the only way the
            // dialog closes.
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
        /// ControlBox is false, so the user cannot close the dialog while the worker runs.
        /// labTitle's designer text is replaced at load.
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
            // 
            // labTitle
            // 
            this.labTitle.Location = new Point(12, 9);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new Size(373, 42);
            this.labTitle.TabIndex = 1;
            this.labTitle.Text = "User1 のどこでもキャビネットのDB更新を行っています。コンピューターの電源を切らないでください。";
            // 
            // labProgress
            // 
            this.labProgress.AutoSize = true;
            this.labProgress.Location = new Point(12, 80);
            this.labProgress.Name = "labProgress";
            this.labProgress.Size = new Size(143, 12);
            this.labProgress.TabIndex = 2;
            this.labProgress.Text = "DB更新を行っています...";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // Progress
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(400, 112);
            this.ControlBox = false;
            this.Controls.Add(this.labProgress);
            this.Controls.Add(this.labTitle);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Progress";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DB更新ツール";
            this.Load += new EventHandler(this.Progress_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
