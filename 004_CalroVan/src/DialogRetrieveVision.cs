using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using JalreNex;
using System.IO;


namespace CalroVan
{
	/// <summary>
	/// This dialog class presents a window in which the user can select a remote directory file to retrieve from
	/// his connected Nonin Logger.  The left side of the window is a tree view containing a previously enumerated
	/// list of remote directories, and the right side of the window is a list box containing the files found in the
	/// currently selected directory in the tree view.  The user can use the Retrieve button
	/// to retrieve it from the Nonin Logger.  The user can also choose to more the file to the Deleted directory on the Nonin
	/// logger by checking the 'Move File to Deleted' check box.
	/// </summary>
	public partial class DialogRetrieveVision : MIRORIA_Dialog
    {
        /// <summary>
        /// Display-only root; its name is stripped from FullPath to build the logger path, so
        /// changing it changes how many characters are removed.
        /// </summary>
        private const string TopLevelNode = "Data Files";

        private InterfaceEasySense _Parent;
        TreeNodeCollection _VisionDirs;

        string _Pathway;
        string _FileName;

        /// <summary>
        /// Guards AfterSelect against re-entry while a listing is being fetched.
        /// </summary>
        bool _EventBusy = false;
        bool _DeleteFile = false;

        TreeNode _LastSelectedNode = null;
        public string PathWay { get { return _Pathway; } }
        public string FileName { get { return _FileName; } }
        public bool DeleteFile { get { return _DeleteFile; } }


        /// <summary>
        /// The caller's nodes are moved into this tree: a TreeNode can belong to only one
        /// collection. Retrieve stays disabled until a file is picked.
        /// </summary>
        public DialogRetrieveVision(InterfaceEasySense Parent, TreeNodeCollection VisionDirs)
		{
			InitializeComponent();

			MessageSetting[] language = new MessageSetting[4];
			{
                language[0] = new MessageSetting(this, "DLG_I_VIS_RET_TITLE1");
                language[1] = new MessageSetting(DeleteCheckBox, "DLG_I_VIS_RET_S1");
                language[2] = new MessageSetting(RetrieveButton, "DLG_I_VIS_RET_S2");
                language[3] = new MessageSetting(CancelButton, "DLG_I_VIS_RET_S3");
			}
			SetLanguageOverride(language);

            _Parent = Parent;
            _VisionDirs = VisionDirs;
            PopulateDirTreeView();

            StartPosition = FormStartPosition.CenterParent;

            RetrieveButton.Enabled = false;

		} // end DialogRetrieveVision

        private void PopulateDirTreeView()
        {
            // Add a top node to the tree called 'Data Files' (just an aesthetic detail)
            DirsTreeView.Nodes.Add(TopLevelNode);

            // Populate the children of this node with the TreeNodeCollection passed in from the "EasySense" interface object
            foreach(TreeNode TN in _VisionDirs)
                DirsTreeView.Nodes[0].Nodes.Add(TN);

            // Needed otherwise the first expansion won't give the node the +/- image, and deselect all occors
            DirsTreeView.ShowPlusMinus = true;
            // Expanding and selecting the root raises AfterSelect, which lists the root folder's
            // files before the dialog is shown.
            DirsTreeView.Nodes[0].Expand();

            // Select the top node; a tad redundant given the expansion above
            DirsTreeView.SelectedNode = DirsTreeView.Nodes[0];
		}

        /// <summary>
        /// Takes the logger path from the selected node, drops the root label, fetches that
        /// folder's listing and shows it sorted. The file list is cleared and Retrieve disabled
        /// first, so a stale file choice cannot be confirmed against a new folder.
        /// </summary>
        private void DirsTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Re-entrance protection
            if (_EventBusy)
                return;

            _EventBusy = true;

            Cursor = Cursors.WaitCursor;
                       
            TreeView treeview  = (TreeView)sender;
            TreeNode SelectedNode = treeview.SelectedNode;

            if (SelectedNode != null)
            {
                // Change backcolor of Selected Node for easy id if re-populating due to a Move File to 'Deleted' directory operation
                if (_LastSelectedNode != null)
                    _LastSelectedNode.BackColor = Color.White;

                SelectedNode.BackColor = Color.LightGray;
                _LastSelectedNode = SelectedNode;

                // This path will not include the top-level node, which is just a creation of fancy and not a true directory
                string strPath = SelectedNode.FullPath;
                // For example "Data Files\Logs" becomes "\Logs" and then "Logs"; the root itself
                // becomes an empty path.
                strPath = strPath.Remove(0, TopLevelNode.Length);
                if (Path.IsPathRooted(strPath))
                    strPath = strPath.Remove(0, 1);     // Remove the pesky '\' at the front of the path, if present
                _Pathway = strPath;

                FilesListBox.Items.Clear();
                RetrieveButton.Enabled = false;

                ArrayList arrFiles = new ArrayList();

                // When the listing fails the list box stays empty and Retrieve stays disabled.
                if (_Parent.GetDirListing(strPath, out arrFiles))
                {
                    // Sort the arraylist first, as the command automatically sorts on creation date, and we'd like this in alphanumeric order
                    arrFiles.Sort();

                    // Add the returned file to the list box (also needed for later Enumeration of dat files, in populate tree, for the initial dir listing)
                    foreach (string strFileName in arrFiles)
                        FilesListBox.Items.Add(strFileName);

                }
            }

            _EventBusy = false;

            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// _FileName keeps its last value after the selection is cleared; only the disabled button
        /// stops it from being used.
        /// </summary>
        private void FilesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (FilesListBox.SelectedIndex != -1)
            {
                _FileName = FilesListBox.Items[FilesListBox.SelectedIndex].ToString();
                RetrieveButton.Enabled = true;
            }
            else
                RetrieveButton.Enabled = false;
        }

        private void DeleteCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            _DeleteFile = DeleteCheckBox.Checked;
        }

        
	}
}
