using System;

using Microsoft.Win32;


namespace JalreNex
{
    public class AppDataStore
    {
        /// <summary>
        /// Null until SetLocation is called; Get and Set then operate on that null key name.
        /// </summary>
        static private string m_strRegLoc = null;
         
        static public void SetLocation(string strRegLoc)
        {
            m_strRegLoc = strRegLoc;
        }
        static public string Get(string strKey)
        {
            try
            {
                // Returns null when the value is missing, and any failure (missing key, non-string
                // value) also yields null.
                return (string)Registry.GetValue(m_strRegLoc, strKey, null);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        static public uint Get(string strRegLoc, string strKey)
        {
            try
            {
                // A DWORD comes back as a boxed Int32. The cast fails unless the value is a DWORD,
                // so missing or non-DWORD values return 0, indistinguishable from a stored 0.
                return (UInt32)(Int32)Registry.GetValue(strRegLoc, strKey, null);
            }
            catch (Exception e)
            {
                return 0;
            }
        }

        static public void Set(string strKey, string strParam)
        {
            try
            {
                // Write failures are swallowed; callers get no sign the value was not stored.
                Registry.SetValue(m_strRegLoc, strKey, strParam, RegistryValueKind.String);
            }
            catch (Exception e)
            {

            }
        }

    }
}
