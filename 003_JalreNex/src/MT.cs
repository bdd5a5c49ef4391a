using System;
using System.IO;
using System.Windows.Forms;

// Import for C# / .NET code for retrieval of International, localised 'text' constants from
//     keys (strings). Should be used with the associated Support/MSDev/objects-c#
//     project, as this project will generate objects.txt files with the appropriate
//     content (from multiple input files), for use at runtime.
// LU may be used instead of a hard-coded string (LocalisedText), for localisation
//
// objects.txt  Text file of Key<spaces>ToReturn, with ; allowed for comments.
//     Typically will be much bigger than required, and MT resolves
//     required from the file

namespace JalreNex
{
  /// <summary>
  /// m_SortedIDs and m_References are parallel arrays: the value for m_SortedIDs[x] is
  /// m_References[x], and LU's binary search relies on the keys staying sorted.
  /// </summary>
  public class MT
  {
    const int MAXERRORS=10;

    static string[] m_SortedIDs;
    static string[] m_References;

    public static void InitialiseMessageStrings(string[] IDArray,string strFilename)
    {
      // A list of un-ordered but required keys (unordered)
      m_SortedIDs=IDArray;
      // This sorts the caller's array in place rather than a copy.
      Array.Sort(m_SortedIDs); // reorder so we can do a binary search on key
      m_References=new string[m_SortedIDs.Length];

      // errors in file but not required
      string strFileExtra="";
      int nFileExtraCount=0;

      // reference in code, not in file
      string strNotFound="";
      int nNotFoundCount=0;

      // Load in the 'table' file (generated, C++/C# object/string table)
      try
      {
        using (StreamReader sr=new StreamReader(strFilename))
        {
          char [] delims="\t ".ToCharArray();
          string strLine;
          while ((strLine=sr.ReadLine())!=null)
          {
            strLine=strLine.Trim();
            // ';' marks a comment only as the first non-blank character; a later ';' stays part of
            // the value.
            if (strLine.Length==0 || strLine.IndexOf(';')==0) // skip blank or comment lines
              continue;
            // Separate the string into key and value (tab or space last separator)
            int n=strLine.IndexOfAny(delims);
            string strKey;
            string strValue;
            if (n!=-1)
            {
              strKey=strLine.Substring(0,n);
              // The next char always 1 tab or 1 space because we've already Trim()ed it.
              strValue=strLine.Substring(n).Trim();
            }
            else
            {
              // This is probably an error - key but no value
              strKey=strLine;
              strValue="";
            }
            // Check whether this is a required key
            int x=Array.BinarySearch(m_SortedIDs,strKey);
            if (x>=0)
            {
              // If a key appears twice, the later line overwrites the earlier one without a
              // report.
              m_References[x]=strValue;
            }
            else
            {
              // A wrong key. Report that it isn't needed
              if (nFileExtraCount==0)
                strFileExtra+="The following identifiers were in the file but not required\n\n";
              // Only the first MAXERRORS keys are listed, followed by one note; counting
              // continues. With 12 extra keys, 10 are listed plus the note.
              if (nFileExtraCount<MAXERRORS)
                strFileExtra+=strKey+" "+strValue+"\n";
              else if (nFileExtraCount==MAXERRORS)
                strFileExtra+="Only first "+MAXERRORS+" errors shown......\n";
              nFileExtraCount++;
            }
          }
        }
      }
      catch (Exception e)
      {
        // Any load failure, including a missing file, is rethrown as ArgumentException carrying
        // only the message; the original type and stack trace are lost.
        throw new ArgumentException(e.Message);
      }

      // check all strings were defined
      for (int x=0;x<m_References.Length;x++)
      {
        // Required keys absent from the file stay null, and LU returns "Message Error" for them.
        if (m_References[x]==null)
        {
          // error - not defined
          if (nNotFoundCount==0)
          {
            if (nFileExtraCount>0)
              strNotFound+="\n\n";
            strNotFound+="The following identifiers were not in the file but are required:-\n\n"; // message appended to a previous message
          }
          if (nNotFoundCount<MAXERRORS)
            strNotFound+=m_SortedIDs[x]+"\n";
          else if (nNotFoundCount==MAXERRORS)
            strNotFound+="Only first "+MAXERRORS+" errors shown......\n";
          nNotFoundCount++;
        }
      }
      if (nFileExtraCount>0 || nNotFoundCount>0)
      {
        // only display if the is a problem
        RTLHelp.RTLMessageBoxShow(strFileExtra+strNotFound,"Error",MessageBoxButtons.OK,MessageBoxIcon.Hand);
      }
    }

    /// <summary>
    /// This never returns null: unknown or unloaded keys give "Message Error". Before either
    /// initialiser has run, m_SortedIDs is null and Array.BinarySearch throws.
    /// </summary>
    public static string LU(string strID)
    {
      // returns the value of the strID key (String_ID in previous versions)

      int x=Array.BinarySearch(m_SortedIDs,strID);
      if (x>=0)
      {
        if (m_References[x]!=null)
          return m_References[x];
        return "Message Error"; // not loaded yet?
      }
      return "Message Error"; // not loaded yet?
    }

    /// <summary>
    /// Input alternates key and value: {"A","x","B","y"} gives two entries. With an odd length, the
    /// trailing key is dropped.
    /// </summary>
    public static void InitialiseMessageStringsFromProgram(string[] astrCombined)
    {
      // this is optimised to make the array as small as possible at the cost of CPU when loading
      int n=astrCombined.Length/2;
      m_SortedIDs=new string[n];
      m_References=new string[n];
      for (int x=0;x<n;x++)
      {
        m_SortedIDs[x]=astrCombined[x*2];
        m_References[x]=astrCombined[x*2+1];
      }
      // Sorting with an items array keeps each value at its key's index.
      Array.Sort(m_SortedIDs,m_References); // reorder so we can do a binary search on key
    }
  }
}
