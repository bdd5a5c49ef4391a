/*
 * Builds the list of language folders at startup and tracks which one is current, so other code
 * can find object files inside the chosen folder. Init scans subfolders whose names begin with
 * "objects" and reads each one's Language.txt. It then picks the current entry from the stored
 * "Language" value, else the folder marked Default, else the first entry. GetObjectLocation maps a
 * file name into the current folder, and SetLanguage shows a picker and stores the choice for the
 * next start. Init must run first, since the other members index the list it fills.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace JalreNex
{
  public static class LanguageObjects
  {
    /// <summary>
    /// One entry per usable folder: its path, the name shown in the picker, and the Locale from its
    /// Language.txt (0x0409 when none is given).
    /// </summary>
    struct Dirs
    {
      public string m_strSubDir;
      public string m_strLanguage;
      public uint m_nLocale;   // override this Locale

      public Dirs(string strSubDir,string strLanguage,uint nLocale)
      {
        m_strSubDir=strSubDir;
        m_strLanguage=strLanguage;
        m_nLocale=nLocale;
      }
    };

    static ArrayList m_alOptions = new ArrayList();
    static int m_nCurrent = -1;
    static int m_nDefault = 0;
    static uint m_nLocale = 0x0409;
    /// <summary>
    /// Set by Init when several languages exist and none matched the stored name; SetLanguage reads
    /// it and clears it.
    /// </summary>
    static bool m_bRememberNotSet = false;

    static public void Init(string strAppLocation)
    {
      string[] astrDirectories = Directory.GetDirectories(strAppLocation,"objects*");

      string strCurrent = AppDataStore.Get("Language");
      const string szRegKey = "HKEY_LOCAL_MACHINE\\nls\\overrides";
 	    uint lcid = (uint)Convert.ToInt32(AppDataStore.Get(szRegKey,"LCID"));

      foreach (string strDirectory in astrDirectories)
      {
        string strLanguageFile = Path.Combine(strDirectory,"Language.txt");
        try
        {
          string strLanguage=null;
          bool bDefault=false;
          uint nLocale=0x0409;
          using (CommaFileReader cfr=new CommaFileReader(CommaFileReader.FileType.Equals,strLanguageFile))
          {
            while (cfr.Peek()>=0)
            {
              string strCommand;
              string[] astrParams;
              string strComment;
              cfr.ReadStringParameters(out strCommand,out astrParams,out strComment);
              if (strCommand!=null)
              {
                if (String.Compare(strCommand,"Language",true)==0)
                {
                  strLanguage=astrParams[0];
                  // m_alOptions.Count is the index this folder will get when it is added below, so
                  // a match marks it as current before the entry exists.
                  if (strCurrent==strLanguage)
                    m_nCurrent=m_alOptions.Count;
                }
                else if (String.Compare(strCommand,"Default",true)==0)
                {
                  bDefault=Boolean.Parse(astrParams[0]);
                  if (bDefault)
                    m_nDefault=m_alOptions.Count;
                }
                else if (String.Compare(strCommand,"Locale",true)==0)
                {
                  nLocale=(uint)Convert.ToInt32(astrParams[0]);
                  // m_nLocale changes only when a folder's Locale equals the LCID read from the
                  // override key; otherwise it keeps 0x0409.
                  if (lcid==nLocale)
                    m_nLocale=(uint)Convert.ToInt32(astrParams[0]);  // save any 'changed' Locale
                }
              }
            }
          }
          if (!String.IsNullOrEmpty(strLanguage))
          {
            Dirs FullDirs=new Dirs(strDirectory,strLanguage,nLocale);

            m_alOptions.Add(FullDirs);
          }
        }
        catch (FileNotFoundException)  // ignore if Language.txt not found
        {}
      }
      // With no usable folder the list still gets one entry, "Config Error", pointing at the plain
      // "objects" folder, so m_nCurrent always has an entry to index.
      if (m_alOptions.Count==0)
      {
        // need to supply an error language
        Dirs FullDirs=new Dirs(Path.Combine(strAppLocation,"objects"),
                 "Config Error",
                 0x0409);
        m_alOptions.Add(FullDirs);
        m_nDefault=0;
      }
      // Example: three folders and no stored name give m_nCurrent = m_nDefault and a set flag; a
      // single folder gives index 0 with no prompt.
      if (m_nCurrent<0)
      {
        // language stored is not there (or none)
        if (m_nDefault<m_alOptions.Count)
          m_nCurrent=m_nDefault;
        else
          m_nCurrent=0;  // last resort
        // check number of items. One = silent. Multiple will need the user to pick one (to store)
        if (m_alOptions.Count<2)
          m_bRememberNotSet=false; // will be one item, no reason to need to select the Language
        else
          m_bRememberNotSet=true;  // will need set (if we ever show the Language dialog)
      }
    }

    static public string GetObjectLocation(string strFileName)
    {
      // at this point objects names have been extended with language dependence
      // eg. objectsfr  or objectsen
      string strDir=((Dirs)m_alOptions[m_nCurrent]).m_strSubDir;
      return Path.Combine(strDir,strFileName);
    }

    public enum Show
    {
      Always=0,
      ShowIfProblem=1
    }

    static public bool SetLanguage(Show nShow)
    {
      // ShowIfProblem shows the dialog only if Init left the flag set, and Always shows it
      // regardless. Either way the flag is cleared, so later ShowIfProblem calls return false at
      // once.
      bool bShow=m_bRememberNotSet;
      m_bRememberNotSet=false;
      if (nShow==Show.Always)
        bShow=true;
      if (!bShow)
        return false;

      DialogAskLanguage dial=new DialogAskLanguage();
      if (nShow==Show.ShowIfProblem)
        dial.StartPosition=FormStartPosition.CenterScreen; // on initial start

      // Rows follow list order, so the chosen row index is also the index into m_alOptions.
      string[] astrOptions=new string[m_alOptions.Count];
      int i=0;
      foreach (Dirs dir in m_alOptions)
        astrOptions[i++]=dir.m_strLanguage;
      dial.SetOptions(astrOptions);
      dial.Current=m_nCurrent;
      DialogResult res=dial.ShowDialog();
      // The choice is read before Dispose; cancelling keeps the previous language and stores
      // nothing.
      int nChosen=dial.Current;
      dial.Dispose();
      if (res!=DialogResult.OK)
        return false;
      m_nCurrent=nChosen;
      // Save for next time
      AppDataStore.Set("Language",((Dirs)m_alOptions[m_nCurrent]).m_strLanguage);
      return true;
    }

    static public bool ShowLanguageMenu
    {
      get
      {
        // The menu is offered only when there is a real choice, two or more entries.
        if (m_alOptions.Count<2)
          return false;
        return true;
      }
    }
  }
}
