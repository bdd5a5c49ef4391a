/*
 * Base form that lays itself out right to left when RTLHelp.RTL is set, and that can fill controls
 * with text from MT.LU by message ID. The constructor turns on the form's own mirroring. OnLoad
 * then walks the containers and moves their children to the opposite side.
 */
using System;

using System.Windows.Forms;

namespace JalreNex
{
    public class MIRORIA_Dialog : Form
    {
        public struct MessageSetting
        {
            public Control m_control;
            public string m_strMessageID;

            public MessageSetting(Control control, string strMessageID)
            {
                m_control = control;
                m_strMessageID = strMessageID;
            }
        }
        public bool m_bUseInputPanel;

        public MIRORIA_Dialog()
        {
            if (RTLHelp.RTL)
            {
                RightToLeft = System.Windows.Forms.RightToLeft.Yes;
                RightToLeftLayout = true;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Handle dialog-instance particular actions
            if (RTLHelp.RTL)
            {
                // Runs before base.OnLoad, so positions are already flipped when Load handlers
                // run. The false flag leaves the form's direct children in place; only the
                // contents of containers move.
                MirrorChildControls(this, false);
            }
            // Handle the above, and needed general Forms load stuff
            base.OnLoad(e);
        }

        /// <summary>
        /// Combo boxes get the looked-up text appended as a new item, so repeated calls add
        /// duplicates; any other control has its Text replaced.
        /// </summary>
        public void SetLanguageOverride(MessageSetting[] ams)
        {
            foreach (MessageSetting ms in ams)
            {
                ComboBox cb = ms.m_control as ComboBox;
                if (cb != null)
                {
                    cb.Items.Add(MT.LU(ms.m_strMessageID)) ;
                }
                else
                {
                    ms.m_control.Text = MT.LU(ms.m_strMessageID);
                }
            }
        }

        private void MirrorChildControls(Control control, bool bSwap)
        {
            if (bSwap)
            {
                // Swap controls in Panels and similar containers
                foreach (Control c in control.Controls)
                {
                    // Mirrors across the container's width: e.g. with width 200, a child spanning
                    // 30 to 50 moves to Left 150.
                    c.Left = control.Width - c.Right;
                }
            }
            foreach (Control c in control.Controls)
            {
                // These are exact type checks, so subclasses of these containers are neither
                // walked nor have their contents moved.
                if (c.GetType() == typeof(Panel) || c.GetType() == typeof(GroupBox))
                {
                    MirrorChildControls(c, true);
                }
                if (c.GetType() == typeof(TabControl))  // In .NET, Tab Panels don't nest.  Hence simpler code
                {
                    TabControl tc = (TabControl)c;
                    tc.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
                    tc.RightToLeftLayout = true;
                    foreach (Control c2 in c.Controls)
                    {
                        MirrorChildControls(c2, true);
                    }
                }
                if (c.GetType() == typeof(ListView))
                {
                    ListView lv = (ListView)c;
                    lv.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
                    lv.RightToLeftLayout = true;
                }
            }
        }
    }
}
