using System;
using System.Windows.Forms;

using JalreNex;


namespace CalroVan
{
	/// <summary>
	/// Shown when no logger answers on open. Lists the caller's (already translated) trouble
	/// shooting points. Retry tries again, Cancel carries on without a logger, Abort gives up.
	/// </summary>
	public class DialogInitialCommsError : MIRORIA_Dialog
	{
		private Label labelHeader;
		private Label labelPoints;
		private Button buttonRetry;
		private Button buttonCancel;
		private Button buttonAbort;

		public DialogInitialCommsError(string[] astrTroubleshootPoints)
		{
			InitializeComponent();

			MessageSetting[] language = new MessageSetting[5];
			{
				language[0] = new MessageSetting(this, "DLG_I_ICE_TITLE");
				language[1] = new MessageSetting(labelHeader, "DLG_I_ICE_S1");
				language[2] = new MessageSetting(buttonRetry, "DLG_I_ICE_S2");
				language[3] = new MessageSetting(buttonCancel, "DLG_I_ICE_S3");
				language[4] = new MessageSetting(buttonAbort, "DLG_I_ICE_S4");
			}
			SetLanguageOverride(language);

			// one bullet point per entry
			string strPoints = "";
			// Each point gets a bullet and a blank line after it. An empty array leaves the label
			// empty.
			foreach (string strPoint in astrTroubleshootPoints)
				strPoints += "\u2022 " + strPoint + "\n\n";
			labelPoints.Text = strPoints;
		}

		/// <summary>
		/// Enter chooses Retry, and Esc chooses Cancel, which is labelled Continue.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelHeader = new Label();
			this.labelPoints = new Label();
			this.buttonRetry = new Button();
			this.buttonCancel = new Button();
			this.buttonAbort = new Button();
			this.SuspendLayout();
			// 
			// labelHeader
			// 
			this.labelHeader.Location = new System.Drawing.Point(8, 8);
			this.labelHeader.Size = new System.Drawing.Size(400, 32);
			this.labelHeader.Text = "No logger was found. Please check:";
			// 
			// labelPoints
			// 
			this.labelPoints.Location = new System.Drawing.Point(8, 44);
			this.labelPoints.Size = new System.Drawing.Size(400, 180);
			// 
			// buttonRetry
			// 
			this.buttonRetry.DialogResult = DialogResult.Retry;
			this.buttonRetry.Location = new System.Drawing.Point(8, 232);
			this.buttonRetry.Size = new System.Drawing.Size(128, 23);
			this.buttonRetry.TabIndex = 0;
			this.buttonRetry.Text = "Retry";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(144, 232);
			this.buttonCancel.Size = new System.Drawing.Size(128, 23);
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "Continue";
			// 
			// buttonAbort
			// 
			this.buttonAbort.DialogResult = DialogResult.Abort;
			this.buttonAbort.Location = new System.Drawing.Point(280, 232);
			this.buttonAbort.Size = new System.Drawing.Size(128, 23);
			this.buttonAbort.TabIndex = 2;
			this.buttonAbort.Text = "Abort";
			// 
			// DialogInitialCommsError
			// 
			this.AcceptButton = this.buttonRetry;
			this.CancelButton = this.buttonCancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(416, 264);
			this.Controls.Add(this.labelHeader);
			this.Controls.Add(this.labelPoints);
			this.Controls.Add(this.buttonRetry);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonAbort);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DialogInitialCommsError";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Communication Error";
			this.ResumeLayout(false);
		}
	}
}
