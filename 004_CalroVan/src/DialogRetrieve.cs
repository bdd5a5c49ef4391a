/*
 * Dialog that lists logged entries as rows of long date, long time, type and description. The
 * caller fills it with AddEntry before showing it; after it closes with OK, the caller reads
 * Selection for the chosen row and EraseAfterDownLoad for the erase checkbox.
 */
using System;
using System.Windows.Forms;

using JalreNex;


namespace CalroVan
{
    public partial class DialogRetrieve : MIRORIA_Dialog
    {
        public DialogRetrieve()
        {
            InitializeComponent();

            // Each MessageSetting pairs a control with a language key, and SetLanguageOverride
            // applies the localised text to the form, both buttons and the checkbox.
            MessageSetting[] language = new MessageSetting[4];
            {
                language[0] = new MessageSetting(this, "DLG_I_RET_TITLE");
                language[1] = new MessageSetting(button1, "DLG_I_RET_S1");
                language[2] = new MessageSetting(button2, "DLG_I_RET_S2");
                language[3] = new MessageSetting(checkBox1, "DLG_I_RET_S3");
            }
            SetLanguageOverride(language);

            // The column headers get their localised text directly through MT.LU rather than
            // through the override list above.
            this.Date.Text = MT.LU("DLG_I_RET_S4");
            this.Time.Text = MT.LU("DLG_I_RET_S5");
            this.Type.Text = MT.LU("DLG_I_RET_S6");
            this.Description.Text = MT.LU("DLG_I_RET_S7");

        }

        /// <summary>
        /// The three arrays are parallel and indexed by adt, so astrType and astrDescription must
        /// each be at least as long as adt. With three dates, three rows are appended, and the
        /// first is selected so Selection returns 0 unless the user picks another row.
        /// </summary>
        public void AddEntry(DateTime[] adt, string[] astrType, string[] astrDescription)
        {
            for (int i = 0; i < adt.Length; i++)
            {
                string[] strRow = new string[4];

                strRow[0] = adt[i].ToLongDateString();
                strRow[1] = adt[i].ToLongTimeString();
                strRow[2] = astrType[i];
                strRow[3] = astrDescription[i];

                ListViewItem Item = new ListViewItem(strRow);

                if (i == 0)    // Set first item to be selected; mostly to get first dat file pre-selected
                    Item.Selected = true;

                this.listView1.Items.Add(Item);

            }
        }

        /// <summary>
        /// Double-clicking a row closes the dialog with OK, the same result as the Retrieve button.
        /// </summary>
        private void listView1_DoubleClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        public int Selection
        {
            get
            {
                ListView.SelectedIndexCollection si = this.listView1.SelectedIndices;

                // MultiSelect is false, so at most one index is selected; with none, Selection
                // returns -1.
                if (si.Count == 0)
                    return -1;
                else
                    return si[0];
            }
        } // end public int Selection
                            
        public bool EraseAfterDownLoad
        {
            get
            {
                return this.checkBox1.Checked;
            }
        } // end public bool EraseAfterDownLoad
        
    } // end class DialogRetrieve
}
