namespace CalroVan
{
    partial class DialogRetrieveVision
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.CheckBox DeleteCheckBox;
        private System.Windows.Forms.Button RetrieveButton;
        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TreeView DirsTreeView;
        private System.Windows.Forms.ListBox FilesListBox;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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
            this.DeleteCheckBox = new System.Windows.Forms.CheckBox();
            this.RetrieveButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.DirsTreeView = new System.Windows.Forms.TreeView();
            this.FilesListBox = new System.Windows.Forms.ListBox();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // DeleteCheckBox
            // 
            this.DeleteCheckBox.Location = new System.Drawing.Point(16, 216);
            this.DeleteCheckBox.Name = "DeleteCheckBox";
            this.DeleteCheckBox.Size = new System.Drawing.Size(528, 24);
            this.DeleteCheckBox.TabIndex = 1;
            this.DeleteCheckBox.Text = "Erase Data from Logger after Retrieve.";
            this.DeleteCheckBox.UseVisualStyleBackColor = true;
            this.DeleteCheckBox.CheckedChanged += new System.EventHandler(this.DeleteCheckBox_CheckedChanged);
            // 
            // RetrieveButton
            // 
            this.RetrieveButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.RetrieveButton.Location = new System.Drawing.Point(113, 248);
            this.RetrieveButton.Name = "RetrieveButton";
            this.RetrieveButton.Size = new System.Drawing.Size(104, 23);
            this.RetrieveButton.TabIndex = 2;
            this.RetrieveButton.Text = "Retrieve";
            this.RetrieveButton.UseVisualStyleBackColor = true;
            // 
            // CancelButton
            // 
            this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton.Location = new System.Drawing.Point(336, 248);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(104, 23);
            this.CancelButton.TabIndex = 3;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Location = new System.Drawing.Point(8, 8);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.DirsTreeView);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.FilesListBox);
            this.splitContainer1.Size = new System.Drawing.Size(536, 200);
            this.splitContainer1.SplitterDistance = 230;
            this.splitContainer1.TabIndex = 4;
            // 
            // DirsTreeView
            // 
            this.DirsTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DirsTreeView.Location = new System.Drawing.Point(0, 0);
            this.DirsTreeView.Name = "DirsTreeView";
            this.DirsTreeView.Size = new System.Drawing.Size(230, 200);
            this.DirsTreeView.TabIndex = 0;
            this.DirsTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.DirsTreeView_AfterSelect);
            // 
            // FilesListBox
            // 
            this.FilesListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FilesListBox.FormattingEnabled = true;
            this.FilesListBox.Location = new System.Drawing.Point(0, 0);
            this.FilesListBox.Name = "FilesListBox";
            this.FilesListBox.Size = new System.Drawing.Size(302, 199);
            this.FilesListBox.TabIndex = 0;
            this.FilesListBox.SelectedIndexChanged += new System.EventHandler(this.FilesListBox_SelectedIndexChanged);
            // 
            // DialogRetrieveVision
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(552, 278);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.RetrieveButton);
            this.Controls.Add(this.DeleteCheckBox);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DialogRetrieveVision";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "DialogRetrieveVision";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
