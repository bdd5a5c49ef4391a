/*
 * Converts file paths between a portable form, which starts with the token [MyDocuments] or
 * [ProgramFiles], and a real form under the matching system folder on this machine. The Real
 * direction swaps a leading token for the folder path, and the Portable direction swaps a leading
 * folder path for its token. The Supplied variants do the same with a pattern and replacement
 * given by the caller. Every method returns its input unchanged when nothing matches.
 */
using System;
using System.IO;

namespace JalreNex
{
    public static class FileNamePortable
    {
        public const string strProgramFiles = "[ProgramFiles]";
        public const string strMyDocuments = "[MyDocuments]";

        /// <summary>
        /// [MyDocuments] is tested before [ProgramFiles], and the first match wins.
        /// </summary>
        public static string TranslateToRealName(string strFilename)
        {
            if (TranslateToRealName_Individual(ref strFilename, strMyDocuments, Environment.GetFolderPath(Environment.SpecialFolder.Personal)))
            {
                return strFilename;
            }
            if (TranslateToRealName_Individual(ref strFilename, strProgramFiles, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))
            {
                return strFilename;
            }

            return strFilename;
        }

        public static string TranslateToRealNameSupplied(string strFilename, string strTestPattern, string strReplace)
        {
            if (TranslateToRealName_Individual(ref strFilename, strTestPattern, strReplace))
            {
                return strFilename;
            }

            return strFilename;
        }

        /// <summary>
        /// Matches only when the name is longer than the token and starts with it, ignoring case.
        /// E.g. "[MyDocuments]\Notes\a.txt" with folder "C:\Docs" gives tail "\Notes\a.txt", which
        /// is trimmed to "Notes\a.txt" and then becomes "C:\Docs\Notes\a.txt".
        /// </summary>
        private static bool TranslateToRealName_Individual(ref string strFilename, string strTestPattern, string strActual)
        {
            if (strFilename.Length > strTestPattern.Length && strFilename.StartsWith(strTestPattern, StringComparison.InvariantCultureIgnoreCase))
            {
                string strTail = strFilename.Substring(strTestPattern.Length);
                // A tail that starts with a separator counts as rooted and would make Path.Combine
                // drop strActual, so its first character is cut.
                if (Path.IsPathRooted(strTail))
                {
                    strTail = strTail.Substring(1);
                }
                strFilename = Path.Combine(strActual, strTail);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The documents folder is tried before the program files folder, so a path lying under
        /// both gets [MyDocuments].
        /// </summary>
        public static string TranslateToPortableName(string strFilename)
        {
            if (TranslateToPortableName_Individual(ref strFilename, Environment.GetFolderPath(Environment.SpecialFolder.Personal), strMyDocuments))
            {
                return strFilename;
            }
            if (TranslateToPortableName_Individual(ref strFilename, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), strProgramFiles))
            {
                return strFilename;
            }
            return strFilename;
        }

        public static string TranslateToPortableNameSupplied(string strFilename, string strFind, string strPortablePattern)
        {
            if (TranslateToPortableName_Individual(ref strFilename, strFind, strPortablePattern))
            {
                return strFilename;
            }

            return strFilename;
        }

        private static bool TranslateToPortableName_Individual(ref string strFilename, string strFind, string strPortablePattern)
        {
            // Prefix match ignoring case. An empty folder (one the system does not have) matches
            // nothing. The tail must start a new path element (strFind ends with a separator or
            // the tail starts with one), so a folder merely starting with the same text is left.
            if (strFind.Length > 0 && strFilename.Length > strFind.Length && strFilename.StartsWith(strFind, StringComparison.InvariantCultureIgnoreCase))
            {
                // E.g. folder "C:\Docs" with name "C:\Docs\a.txt" gives tail "\a.txt" and the
                // result "[MyDocuments]\a.txt", while "C:\DocsOld\a.txt" is refused.
                string strTail = strFilename.Substring(strFind.Length);
                if (!Path.IsPathRooted(strTail) && !Path.IsPathRooted(strFind.Substring(strFind.Length - 1)))
                {
                    return false;
                }
                strFilename = strPortablePattern;
                // A separator is added only when the tail lacks one, as when strFind ends with one.
                if (!Path.IsPathRooted(strTail))
                {
                    strFilename += Path.DirectorySeparatorChar;
                }

                strFilename += strTail;
                return true;
            }

            return false;
        }



    }
}
