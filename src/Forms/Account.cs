/*
 * Shows the accounts that DocabAccount.GetAccounts returns in a single-select list and starts one
 * of two modal dialogs for the chosen account. Each row keeps its DocabAccount in Tag. Both
 * buttons read the account back through GetSelectedAccount. The check button opens CheckProgress
 * directly. The update button first asks for OK/Cancel and then opens Progress, which performs the
 * update. Each dialog is disposed when it closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DocabDbControl.Common;
using DocabDbControl.Model;

namespace DocabDbControl.Forms
{
    public class Account : Form
    {
        private Label labTitle;
        private ListView listAccounts;
        private ColumnHeader colUserId;
        private ColumnHeader colDocabDirectory;
        private Button btnCheck;
        private Button btnUpdate;

        private IContainer components = null;

        public Account()
        {
            InitializeComponent();
        }

        private void Account_Load(object sender, EventArgs e)
        {
            // Replaces the designer's title at load. The list is cleared before refilling so that
            // a repeated load does not duplicate rows.
            this.Text = Const.MSGBOX_TITLE;

            // ログオンユーザのアカウントを一覧に表示する
            this.listAccounts.Items.Clear();
            foreach (DocabAccount account in DocabAccount.GetAccounts())
            {
                ListViewItem item = new ListViewItem(new string[] { account.UserId, account.DocabDirectory });
                // GetSelectedAccount casts Tag back to DocabAccount, so Tag must keep holding the
                // account object.
                item.Tag = account;
                this.listAccounts.Items.Add(item);
            }
        }

        private void btnCheck_Click(object sender, EventArgs e)
        {
            DocabAccount account = this.GetSelectedAccount();
            if (account == null)
            {
                // GetSelectedAccount has already warned the user, so no dialog opens.
                return;
            }

            // A form shown with ShowDialog is not disposed by closing, so the using block disposes
            // it once ShowDialog returns.
            using (CheckProgress checkProgress = new CheckProgress())
            {
                checkProgress.Account = account;
                checkProgress.ShowDialog(this);
            }
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            DocabAccount account = this.GetSelectedAccount();
            if (account == null)
            {
                return;
            }

            string msg = string.Format("{0} のDB更新を行います。\r\nどこでもキャビネットを停止し、どこでもキャビネットフォルダーを退避します。\r\n\r\nよろしいですか？", account.UserId);
            // Cancel or closing the box returns before Progress exists, so the client is not
            // stopped and no folder is moved.
            if (MessageBox.Show(msg, Const.MSGBOX_TITLE, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            using (Progress progress = new Progress())
            {
                progress.Account = account;
                progress.ShowDialog(this);
            }
        }

        /// <summary>
        /// 選択中のアカウントを返す
        /// 未選択の場合はメッセージを表示してnullを返す
        /// </summary>
        private DocabAccount GetSelectedAccount()
        {
            if (this.listAccounts.SelectedItems.Count == 0)
            {
                MessageBox.Show("アカウントが選択されていません。\r\n一覧からアカウントを選択してください。", Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            // MultiSelect is false, so at most one item is selected and index 0 is that item.
            return (DocabAccount)this.listAccounts.SelectedItems[0].Tag;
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
        /// HideSelection is false so the selected row stays highlighted after focus moves to a
        /// button.
        /// </summary>
        private void InitializeComponent()
        {
            this.labTitle = new Label();
            this.listAccounts = new ListView();
            this.colUserId = new ColumnHeader();
            this.colDocabDirectory = new ColumnHeader();
            this.btnCheck = new Button();
            this.btnUpdate = new Button();
            this.SuspendLayout();
            // 
            // labTitle
            // 
            this.labTitle.AutoSize = true;
            this.labTitle.Location = new Point(12, 9);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new Size(250, 12);
            this.labTitle.TabIndex = 0;
            this.labTitle.Text = "処理するアカウントを選択してください。";
            // 
            // listAccounts
            // 
            this.listAccounts.Columns.AddRange(new ColumnHeader[] { this.colUserId, this.colDocabDirectory });
            this.listAccounts.FullRowSelect = true;
            this.listAccounts.HideSelection = false;
            this.listAccounts.Location = new Point(12, 30);
            this.listAccounts.MultiSelect = false;
            this.listAccounts.Name = "listAccounts";
            this.listAccounts.Size = new Size(476, 180);
            this.listAccounts.TabIndex = 1;
            this.listAccounts.UseCompatibleStateImageBehavior = false;
            this.listAccounts.View = View.Details;
            // 
            // colUserId
            // 
            this.colUserId.Text = "ユーザID";
            this.colUserId.Width = 150;
            // 
            // colDocabDirectory
            // 
            this.colDocabDirectory.Text = "どこでもキャビネットフォルダー";
            this.colDocabDirectory.Width = 300;
            // 
            // btnCheck
            // 
            this.btnCheck.Location = new Point(12, 222);
            this.btnCheck.Name = "btnCheck";
            this.btnCheck.Size = new Size(120, 28);
            this.btnCheck.TabIndex = 2;
            this.btnCheck.Text = "データ一覧出力";
            this.btnCheck.UseVisualStyleBackColor = true;
            this.btnCheck.Click += new EventHandler(this.btnCheck_Click);
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new Point(138, 222);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new Size(120, 28);
            this.btnUpdate.TabIndex = 3;
            this.btnUpdate.Text = "DB更新";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new EventHandler(this.btnUpdate_Click);
            // 
            // Account
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(500, 262);
            this.Controls.Add(this.btnUpdate);
            this.Controls.Add(this.btnCheck);
            this.Controls.Add(this.listAccounts);
            this.Controls.Add(this.labTitle);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Account";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DB更新ツール";
            this.Load += new EventHandler(this.Account_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
