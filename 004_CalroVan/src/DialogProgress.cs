using System;
using System.Windows.Forms;

using JalreNex;


namespace CalroVan
{
	/// <summary>
	/// Modeless window shown while a file comes from the logger. Cancel asks the parent to stop
	/// the transfer (_CancelRetrieve); the parent closes the window through CloseForm.
	/// </summary>
	public class DialogProgress : MIRORIA_Dialog
	{
		private InterfaceEasySense m_Parent;

		private Label labelText;
		private ProgressBar progressBar;
		private Button buttonCancel;

		public DialogProgress(InterfaceEasySense Parent)
		{
			m_Parent = Parent;
			InitializeComponent();

			MessageSetting[] language = new MessageSetting[3];
			{
				language[0] = new MessageSetting(this, "DLG_I_PRG_TITLE");
				language[1] = new MessageSetting(labelText, "DLG_I_PRG_S1");
				language[2] = new MessageSetting(buttonCancel, "DLG_I_PRG_S2");
			}
			SetLanguageOverride(language);
		}

		/// <summary>
		/// Setting true closes the window, from any thread.
		/// </summary>
		public bool CloseForm
		{
			set
			{
				if (!value || IsDisposed)
					return;
				if (InvokeRequired)
					BeginInvoke(new MethodInvoker(Close));
				else
					Close();
			}
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			m_Parent._CancelRetrieve = true;
			buttonCancel.Enabled = false;
		}

		private void InitializeComponent()
		{
			this.labelText = new Label();
			this.progressBar = new ProgressBar();
			this.buttonCancel = new Button();
			this.SuspendLayout();
			// 
			// labelText
			// 
			this.labelText.Location = new System.Drawing.Point(8, 8);
			this.labelText.Size = new System.Drawing.Size(304, 20);
			this.labelText.Text = "Retrieving the file from the logger...";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(8, 32);
			this.progressBar.Size = new System.Drawing.Size(304, 20);
			this.progressBar.Style = ProgressBarStyle.Marquee;
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(112, 60);
			this.buttonCancel.Size = new System.Drawing.Size(96, 23);
			this.buttonCancel.TabIndex = 0;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
			// 
			// DialogProgress
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(320, 92);
			this.Controls.Add(this.labelText);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DialogProgress";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Retrieving";
			this.ResumeLayout(false);
			// After the scaling: Mono sizes a form without a control box as if it had no caption.
			this.ControlBox = false;
		}
	}
}
