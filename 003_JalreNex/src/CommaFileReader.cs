/*
 * Reads a text file line by line and splits each line into an optional key and a list of fields.
 * In Equals mode the key ends at the first '=' and the rest is split on commas. In
 * EasyDatareaderConfig mode tabs play both roles. In CommasOnly mode there is no key and the whole
 * line is split on commas. The static escape helpers turn newlines, carriage returns and commas
 * into two-character sequences and back, so such text can sit inside one comma field.
 */
using System;
using System.IO;
using System.Text;

namespace JalreNex
{
    public class CommaFileReader : StreamReader
    {
        public enum FileType : int
        {
            Equals = 0,         // Uses = in it, this is the root index.
            CommasOnly = 1,     // Standard.
            EasyDatareaderConfig = 2    // Tab separated: the tag, then its values.
        }

        /// <summary>
        /// Set once at construction; it picks both the key separator and the field separator.
        /// </summary>
        private FileType m_nFt;
        /// <summary>
        /// Field buffer shared by every ReadStringParameters call and grown in place, so the array
        /// a caller receives is overwritten by the next read.
        /// </summary>
        private string[] m_strP;

        public CommaFileReader(FileType nFt, string strFileName) : base(strFileName)
        {
            m_nFt = nFt;
            m_strP = new string[4];
        }

        /// <summary>
        /// Reads one line: e.g. in Equals mode "k=a,b" gives key "k", full parameter "a,b" and
        /// fields "a" and "b", with later slots null. A line without the key separator returns a
        /// null key and every field null.
        /// </summary>
        public void ReadStringParameters(out string strID, out string[] strP, out string strFullParameter)
        {
            strID = null;
            strP = m_strP;
            strFullParameter = null;
            int nFind;
            int a;

            // Clears old values so slots past this line's last field read as null.
            for (a = 0; a < strP.Length; a++)
            {
                strP[a] = null;
            }

            string strRest = this.ReadLine();
            char cSeparator = (m_nFt == FileType.EasyDatareaderConfig) ? '\t' : ',';
            if (m_nFt != FileType.CommasOnly)
            {
                // Only the first '=' (tab in EasyDatareaderConfig, whose values are also tab
                // separated) separates key from value; e.g. "a=b=c" gives key "a", value
                // "b=c".
                nFind = strRest.IndexOf((m_nFt == FileType.Equals) ? '=' : cSeparator);
                if (nFind < 0)
                {
                    return;
                }
                strID = strRest.Substring(0, nFind);
                strFullParameter = strRest.Substring(nFind + 1);
                strRest = strRest.Substring(nFind + 1);
            }

            a = 0;
            while (true)
            {
                // Buffer full: e.g. a fifth field grows 4 slots to 8, copying the first four and
                // nulling the rest, and the caller's reference is updated.
                if (a == m_strP.Length)
                {
                    string[] aIncrease = new string[m_strP.Length + 4]; // Extend in chunks of 4
                    for (int b = 0; b < m_strP.Length; b++)
                    {
                        aIncrease[b] = m_strP[b];
                    }
                    m_strP = aIncrease;
                    for (int b = a; b < m_strP.Length; b++)
                    {
                        m_strP[b] = null;
                    }
                    strP = m_strP;
                }

                nFind = strRest.IndexOf(cSeparator);
                if (nFind >= 0)
                {
                    strP[a] = strRest.Substring(0, nFind);
                    strRest = strRest.Substring(nFind + 1);
                }
                else
                {
                    // The last field is whatever follows the final separator and may be empty,
                    // e.g. "a," gives "a" and "".
                    strP[a] = strRest;
                    return;
                }
                a++;
            }

        }

        /// <summary>
        /// Each '\n', '\r' and ',' becomes a backslash followed by n, r or c; every other character
        /// is copied unchanged.
        /// </summary>
        public static string StringConvertToEscape(string str)
        {
            StringBuilder sb = new StringBuilder();
            for (int a = 0; a < str.Length; a++)
            {
                if (str[a] == '\n')
                {
                    sb.Append("\\n");
                }
                else if (str[a] == '\r')
                {
                    sb.Append("\\r");
                }
                else if (str[a] == ',')
                {
                    sb.Append("\\c");
                }
                else
                {
                    sb.Append(str[a]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reverses StringConvertToEscape one sequence kind at a time, rescanning from the start
        /// after each replacement, e.g. "a\cb" becomes "a,b".
        /// </summary>
        public static string StringConvertFromEscape(string str)
        {
            int nFind;

            while (true)
            {
                nFind = str.IndexOf("\\r");
                if (nFind < 0)
                {
                    break;
                }
                str = str.Substring(0, nFind) + '\r' + str.Substring(nFind + 2, str.Length - nFind - 2);
            }

            while (true)
            {
                nFind = str.IndexOf("\\n");
                if (nFind < 0)
                {
                    break;
                }
                str = str.Substring(0, nFind) + '\n' + str.Substring(nFind + 2, str.Length - nFind - 2);
            }

            while (true)
            {
                nFind = str.IndexOf("\\c");
                if (nFind < 0)
                {
                    break;
                }
                str = str.Substring(0, nFind) + ',' + str.Substring(nFind + 2, str.Length - nFind - 2);
            }

            return str;
        }

    }
}
