using System;
using System.Windows.Forms;

using JalreNex;


namespace CalroVan
{
	/// <summary>
	/// Lets the user pick which of a data set's channels to retrieve. Only the channels the set
	/// holds (abIn true) are listed, all ticked at first.
	/// </summary>
	public class DialogChooseChannels : MIRORIA_Dialog
	{
		// index into the caller's channel arrays of each listed entry
		private int[] m_anChannel;

		private Label labelHeader;
		private CheckedListBox listChannels;
		private Button buttonOK;
		private Button buttonCancel;

		public DialogChooseChannels(string[] astrNames, bool[] abIn)
		{
			InitializeComponent();

			MessageSetting[] language = new MessageSetting[4];
			{
				language[0] = new MessageSetting(this, "DLG_I_CHC_TITLE");
				language[1] = new MessageSetting(labelHeader, "DLG_I_CHC_S1");
				language[2] = new MessageSetting(buttonOK, "DLG_I_CHC_S2");
				language[3] = new MessageSetting(buttonCancel, "DLG_I_CHC_S3");
			}
			SetLanguageOverride(language);

			// Sized to all channels, though only the first Items.Count entries are set. Its Length
			// later sizes the result of GetChannelSelection. astrNames must be at least as long as
			// abIn.
			m_anChannel = new int[abIn.Length];
			for (int i = 0; i < abIn.Length; i++)
			{
				if (abIn[i])
				{
					// Written before Add, while Items.Count still equals the index the new entry
					// gets.
					m_anChannel[listChannels.Items.Count] = i;
					listChannels.Items.Add(astrNames[i], true);
				}
			}
		}

		/// <summary>
		/// One flag per channel given to the constructor: true where the channel is listed and
		/// ticked.
		/// </summary>
		public void GetChannelSelection(out bool[] abOut)
		{
			// Channels that were not listed stay false.
			abOut = new bool[m_anChannel.Length];
			for (int i = 0; i < listChannels.Items.Count; i++)
				abOut[m_anChannel[i]] = listChannels.GetItemChecked(i);
		}

		private void InitializeComponent()
		{
			this.labelHeader = new Label();
			this.listChannels = new CheckedListBox();
			this.buttonOK = new Button();
			this.buttonCancel = new Button();
			this.SuspendLayout();
			// 
			// labelHeader
			// 
			this.labelHeader.Location = new System.Drawing.Point(8, 8);
			this.labelHeader.Size = new System.Drawing.Size(264, 20);
			this.labelHeader.Text = "Channels to retrieve:";
			// 
			// listChannels
			// 
			this.listChannels.CheckOnClick = true;
			this.listChannels.Location = new System.Drawing.Point(8, 32);
			this.listChannels.Size = new System.Drawing.Size(264, 124);
			this.listChannels.TabIndex = 0;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(40, 164);
			this.buttonOK.Size = new System.Drawing.Size(96, 23);
			this.buttonOK.TabIndex = 1;
			this.buttonOK.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(144, 164);
			this.buttonCancel.Size = new System.Drawing.Size(96, 23);
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";
			// 
			// DialogChooseChannels
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(280, 196);
			this.Controls.Add(this.labelHeader);
			this.Controls.Add(this.listChannels);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DialogChooseChannels";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Choose Channels";
			this.ResumeLayout(false);
		}
	}
}
