using System;

namespace JalreNex
{
    // Summary:     ApplicationConfigStrings
    // Purpose:     Provide single connection from System Settings (or such) to many tasks
    //                  This allows a lot of values to be provided under set index values
    //                      and then only these values passed between tasks.

    public class ApplicationConfigStrings
    {
        /// <summary>
        /// One key=value pair; ordering is by key alone so the table can be binary searched.
        /// </summary>
        private class ConfigMember : IComparable
        {
            public string m_strIndex;
            public string m_strResult;

            public ConfigMember(string strIndex, string strResult)
            {
                m_strIndex = strIndex;
                m_strResult = strResult;
            }

            public int CompareTo(Object obj)
            {
                if (obj is ConfigMember)
                {
                    ConfigMember cm = (ConfigMember)obj;
                    // Ordinal-insensitive culture comparison of keys; Sort and BinarySearch both
                    // go through this, so they agree.
                    return m_strIndex.CompareTo(cm.m_strIndex);
                }
                else
                {
                    throw new Exception("Object is not ConfigMember.");
                }
            }
        }
        
        private static ConfigMember[] m_aMembers;
        private static int m_nNextIndex;

        static ApplicationConfigStrings()
        {
            m_nNextIndex = 0;
            // Fixed capacity of 130 entries across all files read; the table never grows.
            m_aMembers = new ConfigMember[130];
        }

        public static void ReadInValues(string strFileName)
        {
            using (CommaFileReader cf = new CommaFileReader(CommaFileReader.FileType.Equals, strFileName))
            {
                // Lines without '=' come back with a null index and are skipped.
                while (cf.Peek() >= 0)
                {
                    string strIndex;
                    string[] strP;
                    string strReplacement;

                    // The whole text after the first '=' is kept, commas included; the split
                    // parameters are ignored here.
                    cf.ReadStringParameters(out strIndex, out strP, out strReplacement);
                    if (strIndex != null)
                    {
                        if (m_nNextIndex == m_aMembers.Length)
                        {
                            // Thrown mid-file, leaving the entries read so far stored but
                            // unsorted.
                            throw new Exception("Make the ApplicationConfigStrings array bigger.");
                        }
                        else
                        {
                            strReplacement = strReplacement.Trim();
                            m_aMembers[m_nNextIndex] = new ConfigMember(strIndex, strReplacement);
                            m_nNextIndex++;
                        }
                    }
                }
            }
            // Sorting is required before Get can binary search. Only the filled slots are sorted, so
            // the next file's entries go after them. Duplicate keys are kept; which one Get finds
            // is not defined.
            Array.Sort(m_aMembers, 0, m_nNextIndex);
        }

        public static string Get(string strIndex)
        {
            ConfigMember cm = new ConfigMember(strIndex, null);
            // A negative result means no match; a miss never throws.
            int nIndex = Array.BinarySearch(m_aMembers, 0, m_nNextIndex, cm);

            if (nIndex < 0)
            {
                return null;
            }
            else
            {
                return (m_aMembers[nIndex].m_strResult);
            }
        }


    }
}
