/*
 * Shows message boxes and adjusts strings according to one shared right-to-left switch, set
 * through RTL. When the switch is on, each RTLMessageBoxShow overload passes right alignment and
 * RTL reading to MessageBox.Show; when it is off, it passes no options. Buttons and icon default
 * to OK and none where they are not given.
 */
using System;
using System.Windows.Forms;

namespace JalreNex
{
  public class RTLHelp
  {
    static bool m_bRTL=false;

    public static bool RTL
    {
      set { m_bRTL=value; }
      get { return m_bRTL; }
    }

    public static DialogResult RTLMessageBoxShow(string str)
    {
      MessageBoxOptions mbo;
      if (m_bRTL)
        mbo=MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
      else
        mbo=0;
      return MessageBox.Show(str,"",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,mbo);
    }

    public static DialogResult RTLMessageBoxShow(string str,string strTitle)
    {
      MessageBoxOptions mbo;
      if (m_bRTL)
        mbo=MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
      else
        mbo=0;
      return MessageBox.Show(str,strTitle,MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,mbo);
    }

    public static DialogResult RTLMessageBoxShow(string str,string strTitle,MessageBoxButtons mbb)
    {
      MessageBoxOptions mbo;
      if (m_bRTL)
        mbo=MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
      else
        mbo=0;
      return MessageBox.Show(str,strTitle,mbb,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,mbo);
    }

    public static DialogResult RTLMessageBoxShow(string str,string strTitle,MessageBoxButtons mbb,MessageBoxIcon mbi)
    {
      MessageBoxOptions mbo;
      if (m_bRTL)
        mbo=MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
      else
        mbo=0;
      return MessageBox.Show(str,strTitle,mbb,mbi,MessageBoxDefaultButton.Button1,mbo);
    }

    /// <summary>
    /// In RTL mode, inserts a right-to-left mark before the first '(' only, so "Size (mm)" becomes
    /// "Size " + U+200F + "(mm)". Strings without '(' and all strings in LTR mode stay unchanged.
    /// </summary>
    public static void CheckStringForBrackets(ref string str)
    {
      if (m_bRTL)
      {
        int n=str.IndexOf('(');
        if (n>=0)
          str=str.Substring(0,n)+"\u200F"+str.Substring(n);
      }
    }
  }
}
