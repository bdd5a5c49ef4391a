using System;
using System.Collections;
using System.Windows.Forms;

using JalreNex;


namespace CalroVan
{
	/// <summary>
	/// Lets the user pick the interface, the serial port, COM or USB, network or local connection
	/// and whether to show this dialog at every start. InterfaceHandler.SelectInterface fills it
	/// and reads the choices back.
	/// </summary>
	public class DialogInterface : MIRORIA_Dialog
	{
		/// <summary>
		/// The port controls an interface needs, used as bit flags.
		/// </summary>
		[Flags]
		public enum PortOptions {NoPort = 0, ShowComPort = 1, ShowUSBPort = 2};

		// port options of each entry in the interface list, in the order added
		private ArrayList m_alOptions = new ArrayList();

		private ListBox listInterface;
		private GroupBox groupPort;
		private RadioButton radioCom;
		private RadioButton radioUSB;
		private ComboBox comboComPort;
		private CheckBox checkNetwork;
		private CheckBox checkShare;
		private TextBox textShareName;
		private CheckBox checkShowAtStartup;
		private Button buttonOK;
		private Button buttonCancel;

		public DialogInterface()
		{
			InitializeComponent();

			MessageSetting[] language = new MessageSetting[9];
			{
				language[0] = new MessageSetting(this, "DLG_I_IF_TITLE");
				language[1] = new MessageSetting(groupPort, "DLG_I_IF_S1");
				language[2] = new MessageSetting(radioCom, "DLG_I_IF_S2");
				language[3] = new MessageSetting(radioUSB, "DLG_I_IF_S3");
				language[4] = new MessageSetting(checkNetwork, "DLG_I_IF_S4");
				language[5] = new MessageSetting(checkShare, "DLG_I_IF_S5");
				language[6] = new MessageSetting(checkShowAtStartup, "DLG_I_IF_S6");
				language[7] = new MessageSetting(buttonOK, "DLG_I_IF_S7");
				language[8] = new MessageSetting(buttonCancel, "DLG_I_IF_S8");
			}
			SetLanguageOverride(language);
		}

		/// <summary>
		/// Adds one interface entry; its index in the list is the InterfaceSelection value.
		/// </summary>
		public void AddInterfaceList(string strName, PortOptions nOptions)
		{
			m_alOptions.Add(nOptions);
			listInterface.Items.Add(strName);
		}

		/// <summary>
		/// Adds one serial port entry; its index in the list is the ComPortSelection value.
		/// </summary>
		public void AddComPortList(string strFriendlyName)
		{
			comboComPort.Items.Add(strFriendlyName);
		}

		public int InterfaceSelection
		{
			get { return listInterface.SelectedIndex < 0 ? 0 : listInterface.SelectedIndex; }
			set { listInterface.SelectedIndex = value; }
		}

		/// <summary>
		/// Always a valid index once ports were added, even when the interface has no port.
		/// </summary>
		public int ComPortSelection
		{
			get { return comboComPort.SelectedIndex < 0 ? 0 : comboComPort.SelectedIndex; }
			set { comboComPort.SelectedIndex = value; }
		}

		/// <summary>
		/// 0 is the COM port, 1 is USB.
		/// </summary>
		public int PortSelection
		{
			get { return radioCom.Checked ? 0 : 1; }
			set { radioCom.Checked = (value == 0); radioUSB.Checked = (value != 0); EnableControls(); }
		}

		public bool bShowIFAtStartup
		{
			get { return checkShowAtStartup.Checked; }
			set { checkShowAtStartup.Checked = value; }
		}

		public bool bShareLocalLogger
		{
			get { return checkShare.Checked; }
			set { checkShare.Checked = value; }
		}

		public string strLocalShareName
		{
			get { return textShareName.Text; }
			set { textShareName.Text = value; }
		}

		public bool bNetworkConnection
		{
			get { return checkNetwork.Checked; }
			set { checkNetwork.Checked = value; }
		}

		/// <summary>
		/// Enables the port choices the selected interface offers; a network connection needs no
		/// local port, and the share name only matters when sharing.
		/// </summary>
		private void EnableControls()
		{
			PortOptions nOptions = PortOptions.NoPort;
			if (listInterface.SelectedIndex >= 0)
				nOptions = (PortOptions) m_alOptions[listInterface.SelectedIndex];
			bool bLocal = !checkNetwork.Checked;

			radioCom.Enabled = bLocal && (nOptions & PortOptions.ShowComPort) != 0;
			radioUSB.Enabled = bLocal && (nOptions & PortOptions.ShowUSBPort) != 0;
			// A USB choice is only kept where the interface has USB
			if (radioUSB.Checked && !radioUSB.Enabled && radioCom.Enabled)
				radioCom.Checked = true;
			comboComPort.Enabled = radioCom.Enabled && radioCom.Checked;
			checkShare.Enabled = bLocal;
			textShareName.Enabled = bLocal && checkShare.Checked;
		}

		private void Changed(object sender, EventArgs e)
		{
			EnableControls();
		}

		private void InitializeComponent()
		{
			this.listInterface = new ListBox();
			this.groupPort = new GroupBox();
			this.radioCom = new RadioButton();
			this.radioUSB = new RadioButton();
			this.comboComPort = new ComboBox();
			this.checkNetwork = new CheckBox();
			this.checkShare = new CheckBox();
			this.textShareName = new TextBox();
			this.checkShowAtStartup = new CheckBox();
			this.buttonOK = new Button();
			this.buttonCancel = new Button();
			this.groupPort.SuspendLayout();
			this.SuspendLayout();
			// 
			// listInterface
			// 
			this.listInterface.Location = new System.Drawing.Point(8, 8);
			this.listInterface.Size = new System.Drawing.Size(336, 82);
			this.listInterface.TabIndex = 0;
			this.listInterface.SelectedIndexChanged += new EventHandler(this.Changed);
			// 
			// groupPort
			// 
			this.groupPort.Controls.Add(this.radioCom);
			this.groupPort.Controls.Add(this.radioUSB);
			this.groupPort.Controls.Add(this.comboComPort);
			this.groupPort.Location = new System.Drawing.Point(8, 96);
			this.groupPort.Size = new System.Drawing.Size(336, 80);
			this.groupPort.TabIndex = 1;
			this.groupPort.Text = "Port";
			// 
			// radioCom
			// 
			this.radioCom.Location = new System.Drawing.Point(12, 20);
			this.radioCom.Size = new System.Drawing.Size(120, 24);
			this.radioCom.TabIndex = 0;
			this.radioCom.Checked = true;
			this.radioCom.Text = "Serial port";
			this.radioCom.CheckedChanged += new EventHandler(this.Changed);
			// 
			// comboComPort
			// 
			this.comboComPort.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboComPort.Location = new System.Drawing.Point(140, 20);
			this.comboComPort.Size = new System.Drawing.Size(184, 21);
			this.comboComPort.TabIndex = 1;
			// 
			// radioUSB
			// 
			this.radioUSB.Location = new System.Drawing.Point(12, 48);
			this.radioUSB.Size = new System.Drawing.Size(120, 24);
			this.radioUSB.TabIndex = 2;
			this.radioUSB.Text = "USB";
			this.radioUSB.CheckedChanged += new EventHandler(this.Changed);
			// 
			// checkNetwork
			// 
			this.checkNetwork.Location = new System.Drawing.Point(8, 184);
			this.checkNetwork.Size = new System.Drawing.Size(336, 24);
			this.checkNetwork.TabIndex = 2;
			this.checkNetwork.Text = "Network connection";
			this.checkNetwork.CheckedChanged += new EventHandler(this.Changed);
			// 
			// checkShare
			// 
			this.checkShare.Location = new System.Drawing.Point(8, 212);
			this.checkShare.Size = new System.Drawing.Size(160, 24);
			this.checkShare.TabIndex = 3;
			this.checkShare.Text = "Share the logger as";
			this.checkShare.CheckedChanged += new EventHandler(this.Changed);
			// 
			// textShareName
			// 
			this.textShareName.Location = new System.Drawing.Point(176, 214);
			this.textShareName.Size = new System.Drawing.Size(168, 20);
			this.textShareName.TabIndex = 4;
			// 
			// checkShowAtStartup
			// 
			this.checkShowAtStartup.Location = new System.Drawing.Point(8, 240);
			this.checkShowAtStartup.Size = new System.Drawing.Size(336, 24);
			this.checkShowAtStartup.TabIndex = 5;
			this.checkShowAtStartup.Text = "Show this dialog at startup";
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(72, 272);
			this.buttonOK.Size = new System.Drawing.Size(96, 23);
			this.buttonOK.TabIndex = 6;
			this.buttonOK.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(184, 272);
			this.buttonCancel.Size = new System.Drawing.Size(96, 23);
			this.buttonCancel.TabIndex = 7;
			this.buttonCancel.Text = "Cancel";
			// 
			// DialogInterface
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(352, 304);
			this.Controls.Add(this.listInterface);
			this.Controls.Add(this.groupPort);
			this.Controls.Add(this.checkNetwork);
			this.Controls.Add(this.checkShare);
			this.Controls.Add(this.textShareName);
			this.Controls.Add(this.checkShowAtStartup);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DialogInterface";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Interface";
			this.groupPort.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
