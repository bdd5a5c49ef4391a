/*
 * Reads a comma-separated override file of sensor blocks into one master list of CaltableOverride
 * entries sorted by sensor ID and index, then answers label, unit and range-string lookups from
 * it. ReadInOverrideStrings drives the RIOS_ helpers in a fixed order: one reset, then per-block
 * accumulation that is flushed into the master lists at the next NewSensor tag or at end of file,
 * then a sort. Range-string lookups are stateful: RIOS_StartLookingUpRangeStrings picks
 * m_corsCurrent for a sensor, RIOS_GetGeneralString and RIOS_GetRangeString read it, and
 * RIOS_StopLookingUpRangeStrings clears it. When no file was found, every lookup reports
 * NoOverrideFile.
 */
using System;
using System.IO;
using System.Windows.Forms;

using JalreNex;

namespace CalroVan
{
    internal class EasySenseSensorOverride
    {
        public enum LookupSpecified { JustSensorID = 0, SensorIDAndRange = 1 };
        /// <summary>
        /// AllTranslated is also returned for excluded sensors, whose strings are left unchanged;
        /// ReDoWithRange asks the caller to repeat the lookup with SensorIDAndRange.
        /// </summary>
        public enum ResultType { AllTranslated = 0, ReDoWithRange=1, NotFound=2, NoOverrideFile=3 };

        public class CaltableOverride : IComparable
        {
            public int m_nSensorID;
            public int m_nIndex;
            public bool m_bDoNotTranslate;
            public bool m_bBodgeLookUp;
            public string m_strLabel;
            public string m_strUnits;
            public CalTableOverideRangeStrings m_ctors;


            /// <summary>
            /// Orders by the key SensorID*65536+Index, so entries sort by sensor and then by index
            /// within a sensor; for example (84,0)=5505024 comes before (84,1)=5505025, which comes
            /// before (85,0)=5570560.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj is CaltableOverride)
                {
                    CaltableOverride cto = (CaltableOverride)obj;
                    int comparee = (cto.m_nSensorID * 65536) + cto.m_nIndex;
                    int comparer = (m_nSensorID * 65536) + m_nIndex;
                    return comparer.CompareTo(comparee);
                }

                throw new ArgumentException("object is not a CaltableOverride");
            }
        };

        /// <summary>
        /// One instance is shared by every entry of a block that listed Range lines.
        /// </summary>
        public class CalTableOverideRangeStrings
        {
            public string m_strGeneralString;
            public string[] m_astrRangeStrings;
        }

        /// <summary>
        /// Set by ReadInOverrideStrings; while false, every lookup method returns NoOverrideFile
        /// without touching the lists.
        /// </summary>
        bool m_bOverrideFileFound;

        // Should be sorted from start so that SensorId*65536+Index is ascending
        System.Collections.ArrayList m_alMasterOverrideList;
        System.Collections.ArrayList m_alMasterRangeStrings;


        // When filling in arrays
        System.Collections.ArrayList m_alProductIDs;    // Only used to report errors
        /// <summary>
        /// Product ID of the block being read, used only in warning messages.
        /// </summary>
        string m_strLastProductID;

        /// <summary>
        /// Caltable entries of the open block; they reach the master list only in
        /// RIOS_FinishPreviousBlock.
        /// </summary>
        System.Collections.ArrayList m_alCalTableOverrides;
        CalTableOverideRangeStrings m_ctors;
        System.Collections.ArrayList m_alRangeStrings;
        /// <summary>
        /// Count declared on the NewSensor line, checked against the block's contents when the
        /// block is finished.
        /// </summary>
        int m_nNumRanges;

        /// <summary>
        /// Prevents RIOS_FinishPreviousBlock from flushing anything when the first NewSensor
        /// arrives before any block is open.
        /// </summary>
        bool m_bInABlock;
        bool m_bDebugMode;

        public EasySenseSensorOverride(bool bDebugMode)
        {
            m_bDebugMode = bDebugMode;
        }

        public void ReadInOverrideStrings(string strFileName)
        {
            // A missing file leaves the lists from any earlier successful read in place, but the
            // flag alone makes every lookup report NoOverrideFile.
            if (!File.Exists(strFileName))
            {
                m_bOverrideFileFound = false;
                return;
            }
            m_bOverrideFileFound = true;

            using(CommaFileReader cfr = new CommaFileReader(CommaFileReader.FileType.EasyDatareaderConfig,strFileName))
            {
                // Recreates all lists, so each read replaces the contents of any earlier one.
                RIOS_StartWholeSystem();

                string strTag;
                string[] astrParameterValues;
                string strParameterString;

                while (cfr.Peek() >= 0)
                {
                    cfr.ReadStringParameters(out strTag, out astrParameterValues, out strParameterString);

                    if (strTag != null)
                    {
                        // Tags are matched case-insensitively and unknown tags are ignored; each
                        // known tag expects its parameter values at the positions indexed below.
                        if (String.Compare(strTag, "NewSensor", true) == 0)
                        {
                            RIOS_FinishPreviousBlock();
                            RIOS_StartNewBlock(astrParameterValues[0], astrParameterValues[1]);
                        }
                        else if (String.Compare(strTag, "Caltable", true) == 0)
                            RIOS_AddCalibrationString(astrParameterValues[0], astrParameterValues[1], astrParameterValues[2]);
                        else if (String.Compare(strTag, "GeneralString", true) == 0)
                            RIOS_AddGeneralString(astrParameterValues[0]);
                        else if (String.Compare(strTag, "Range", true) == 0)
                            RIOS_AddRangeString(astrParameterValues[0]);
                        else if (String.Compare(strTag, "ExcludeSensorID", true) == 0)
                            RIOS_AddExclusion(astrParameterValues[0]);

                    }
                }

                // The last block has no following NewSensor, so it is flushed here before the
                // master list is sorted.
                RIOS_FinishPreviousBlock();
                RIOS_FinishWholeSystem();
            }
        }

        private void RIOS_StartWholeSystem()
        {
            m_alMasterOverrideList = new System.Collections.ArrayList();
            m_alMasterRangeStrings = new System.Collections.ArrayList();
            m_alProductIDs = new System.Collections.ArrayList();
            m_alCalTableOverrides = new System.Collections.ArrayList();
            m_alRangeStrings = new System.Collections.ArrayList();
            m_bInABlock = false;
        }

        /// <summary>
        /// Opens a new block from a NewSensor line: parameter 0 is the product ID and parameter 1
        /// is the number of ranges.
        /// </summary>
        private void RIOS_StartNewBlock(string strProductID, string strNumRanges)
        //        #N	SensorID	Number ranges	type_number
        //        NewSensor	114	1	952
        {
            m_bInABlock = true;
            m_alCalTableOverrides.Clear();
            m_alRangeStrings.Clear();
            m_ctors = new CalTableOverideRangeStrings();

            m_strLastProductID = strProductID;
            if (!String.IsNullOrEmpty(strProductID))
            {
                // A repeated product ID only triggers a warning; it is still added and the block
                // is still read.
                if (m_alProductIDs.IndexOf(strProductID) >= 0)
                    MessageBox.Show("This productID is already in the list. ProductID=" + strProductID, "Read in Sensor Language Strings");
                m_alProductIDs.Add(strProductID);
            }

            try
            {
                m_nNumRanges = int.Parse(strNumRanges);
            }
            catch
            {
                // An unparsable count is treated as zero, so the checks at block end warn about
                // any Caltable lines present.
                MessageBox.Show("The Number of Sensor Ranges could not be evaluated as an integer. String=" + strNumRanges + ". Product ID (unless internal!)=" + m_strLastProductID, "Read in Sensor Language Strings");
                m_nNumRanges = 0;
            }
        }

        /// <summary>
        /// Parameters are the sensor ID, label and unit; an unparsable ID shows a warning and the
        /// entry is stored with sensor ID 0.
        /// </summary>
        private void RIOS_AddCalibrationString(string strSensorID, string strName, string strUnit)
        //        Caltable	84	Reds	SpO2debug	%
        {
            CaltableOverride cto = new CaltableOverride();

            int iSensorID = 0;
            try
            {
                iSensorID = int.Parse(strSensorID);
            }
            catch
            {
                MessageBox.Show("This SensorID can't be evaluated as an integer. SensorID=" + strSensorID + ". Product ID (unless internal!)=" + m_strLastProductID, "Read in Sensor Language Strings");
            }

            cto.m_nSensorID = iSensorID;
            cto.m_strLabel = strName;
            cto.m_strUnits = strUnit;

            m_alCalTableOverrides.Add(cto);
        }

        /// <summary>
        /// Exclusions go straight into the master list with index 0 and m_bDoNotTranslate set,
        /// independent of any open block.
        /// </summary>
        private void RIOS_AddExclusion(string strSensorID)
        //        Caltable	98	nada nada nada	
        {
            CaltableOverride cto = new CaltableOverride();

            int iSensorID = 0;
            try
            {
                iSensorID = int.Parse(strSensorID);
            }
            catch
            {
                MessageBox.Show("This SensorID can't be evaluated as an integer. SensorID=" + strSensorID + ". Product ID (unless internal!)=" + m_strLastProductID, "Read in Sensor Language Strings");
            }

            cto.m_nSensorID = iSensorID;
            cto.m_bDoNotTranslate = true;

            m_alMasterOverrideList.Add(cto);
        }

        /// <summary>
        /// A later GeneralString line in the same block overwrites an earlier one.
        /// </summary>
        private void RIOS_AddGeneralString(string str)
        {
            m_ctors.m_strGeneralString = str;
        }

        private void RIOS_AddRangeString(string str)
        {
            m_alRangeStrings.Add(str);
        }

        private void RIOS_FinishPreviousBlock()
        {
            // The count checks below only warn; the block is always flushed regardless of their
            // outcome.
            if (!m_bInABlock)
                return;

            // ProductId has been checked already.  Check that numbers of things match with preknowledge from
            // the header line.
            // Have to take into account that Masimo do not have either the General String or the RangeString spec'd
            if (m_alCalTableOverrides.Count != m_nNumRanges)
                MessageBox.Show("The number of Calibration ranges does not match the number of specified ranges. Product ID (unless internal!)=" + m_strLastProductID, "Read in Sensor Language Strings");

            if ((m_nNumRanges > 1) && (m_alRangeStrings.Count != m_nNumRanges))
                MessageBox.Show("The number of Calibration ranges does not match the number of specified sensor range string. Product ID (unless internal!)=" + m_strLastProductID, "Read in Sensor Language Strings");

            // With exactly one range, the block must have no Range lines; with more, it must have
            // one per range.
            if ((m_nNumRanges == 1) && (m_alRangeStrings.Count != 0))
                MessageBox.Show("The number of Calibration ranges is one but there are sensor range strings. Product ID (unless internal!)=" + m_strLastProductID, "Read in Sensor Language Strings");

            // Need to find out if the sensor IDs are unique or not.  Masimo are not, Nonin are.
            int nLastIndex = m_alCalTableOverrides.Count - 1;
            // If any sensor ID appears twice in the block, every entry is marked for range lookup
            // and indexed by position; three entries for sensor 84 become indexes 0, 1 and 2.
            // Otherwise every index stays 0.
            bool bCheckSensDoubles = false;
            for (int i = 0; i < nLastIndex; ++i)
            {
                for (int j = i + 1; j < m_alCalTableOverrides.Count; ++j)
                {
                    if ((((CaltableOverride)m_alCalTableOverrides[i]).m_nSensorID) == (((CaltableOverride)m_alCalTableOverrides[j]).m_nSensorID))
                        bCheckSensDoubles = true;
                }
            }

            if (bCheckSensDoubles)
            {
                for (int i = 0; i < m_alCalTableOverrides.Count; ++i)
                {
                    ((CaltableOverride)m_alCalTableOverrides[i]).m_bBodgeLookUp = true;
                    ((CaltableOverride)m_alCalTableOverrides[i]).m_nIndex = i;
                }
            }


            // Range Strings; generally not in the files
            CalTableOverideRangeStrings ctors = null;
            // A block shares its range-string object, including its general string, only when it
            // listed at least one Range line; otherwise its entries get a null m_ctors.
            if (m_alRangeStrings.Count > 0)
            {
                m_ctors.m_astrRangeStrings = (string[])m_alRangeStrings.ToArray(typeof(string));
                ctors = m_ctors;
            }
            foreach (CaltableOverride cto in m_alCalTableOverrides)
            {
                cto.m_ctors = ctors;      // Needed so don't have to re-evaluate

                // check that it is not alreay in the list.  Can be if load a new override file
                foreach (CaltableOverride ctos in m_alMasterOverrideList)
                {
                    // A clash of key with any entry already in the master list, including
                    // exclusions and earlier blocks, only warns; the entry is still added.
                    if ((ctos.m_nSensorID * 65536 + ctos.m_nIndex) == (cto.m_nSensorID * 65536 + cto.m_nIndex))
                        MessageBox.Show("One of the IDs for this sensor is already in the list.  Product ID (unless internal!)=" + m_strLastProductID, "Read in Sensor Language Strings");
                }

                m_alMasterOverrideList.Add(cto);
            }

            if (ctors != null)
                m_alMasterRangeStrings.Add(ctors);

            // Closing the block here means a second flush call does nothing until the next
            // NewSensor.
            m_bInABlock = false;
        }

        private void RIOS_FinishWholeSystem()
        {
            // Sorting puts each sensor's lowest index first, which the ID-only lookups rely on
            // when they stop at the first match.
            m_alMasterOverrideList.Sort();
        }

        /// <summary>
        /// strName and strUnits are changed only when a translatable match is found, so callers
        /// pass in their defaults. If no entry matches, the result is NotFound.
        /// </summary>
        public void RIOS_GetCalibrationString(int nSensorID, int nRange, LookupSpecified nLookUpSpecifiedAs, ref string strName, ref string strUnits, out ResultType nResultType)
        {
            nResultType = ResultType.NotFound;

            if (!m_bOverrideFileFound)
            {
                nResultType = ResultType.NoOverrideFile;
                return;
            }

            if (nLookUpSpecifiedAs == LookupSpecified.JustSensorID)
            {
                foreach (CaltableOverride cto in m_alMasterOverrideList)
                {
                    if (cto.m_nSensorID == nSensorID)
                    {
                        // Excluded sensors report AllTranslated but keep the caller's strings;
                        // duplicate-ID sensors return ReDoWithRange so the caller asks again with
                        // a range.
                        if (cto.m_bDoNotTranslate)
                            nResultType = ResultType.AllTranslated;
                        else if (cto.m_bBodgeLookUp)
                            nResultType = ResultType.ReDoWithRange;
                        else
                        {
                            strName = cto.m_strLabel;
                            strUnits = cto.m_strUnits;
                            nResultType = ResultType.AllTranslated;
                        }
                        return;
                    }
                }
            }
            else if (nLookUpSpecifiedAs == LookupSpecified.SensorIDAndRange)
            {
                foreach (CaltableOverride cto in m_alMasterOverrideList)
                {
                    // Entries from blocks without duplicate IDs all have index 0, so for them only
                    // range 0 matches here.
                    if (cto.m_nSensorID == nSensorID && cto.m_nIndex == nRange)
                    {
                        if (cto.m_bDoNotTranslate)
                            nResultType = ResultType.AllTranslated;
                        else
                        {
                            strName = cto.m_strLabel;
                            strUnits = cto.m_strUnits;
                            nResultType = ResultType.AllTranslated;
                        }
                        return;
                    }
                }
            }
        }

        // Normally no override range strings, as these come from CalTables, which have been found empty
        CalTableOverideRangeStrings m_corsCurrent;
        /// <summary>
        /// Takes the first entry for the sensor; an excluded sensor, an unknown one, or a block
        /// without Range lines leaves m_corsCurrent null.
        /// </summary>
        public void RIOS_StartLookingUpRangeStrings(int nSensorID)
        {
            m_corsCurrent = null;
            if (!m_bOverrideFileFound)
                return;

            foreach (CaltableOverride cto in m_alMasterOverrideList)
            {
                if (cto.m_nSensorID == nSensorID)
                {
                    if (!cto.m_bDoNotTranslate)
                        m_corsCurrent = cto.m_ctors;
                    return;
                }
            }
        }

        public void RIOS_StopLookingUpRangeStrings()
        {
            m_corsCurrent = null;
        }

        /// <summary>
        /// Valid only between RIOS_StartLookingUpRangeStrings and RIOS_StopLookingUpRangeStrings; a
        /// null m_corsCurrent gives NotFound with an empty string.
        /// </summary>
        public void RIOS_GetGeneralString(out string str, out ResultType nResultType)
        {
            nResultType = ResultType.NotFound;
            str = "";

            if (!m_bOverrideFileFound)
            {
                nResultType = ResultType.NoOverrideFile;
                return;
            }

            // m_corsCurrent is null if the sensor is on the exclude list
            if (m_corsCurrent == null)
                return;


            // Just need to look at range zero, if sensor has no ranges etc
            str = m_corsCurrent.m_strGeneralString;
            // If the block had no GeneralString line, str is null here even though the result is
            // AllTranslated.
            nResultType = ResultType.AllTranslated;
        }

        /// <summary>
        /// Like RIOS_GetGeneralString, this depends on the sensor chosen by
        /// RIOS_StartLookingUpRangeStrings.
        /// </summary>
        public void RIOS_GetRangeString(int nRange, out string str, out ResultType nResultType)
        {
            nResultType = ResultType.NotFound;
            str = "";

            if (!m_bOverrideFileFound)
            {
                nResultType = ResultType.NoOverrideFile;
                return;
            }

            // m_corsCurrent is null if the sensor is on the exclude list
            if (m_corsCurrent == null)
                return;

            // A non-null m_corsCurrent always has its array set, because it is shared only when
            // Range lines existed; a range past the end gives NotFound, for example range 3 when
            // two strings were read.
            if (nRange < m_corsCurrent.m_astrRangeStrings.Length) // Avoid Index exceptions
            {
                // Just need to look at range zero, if sensor has no ranges etc
                str = m_corsCurrent.m_astrRangeStrings[nRange];
                nResultType = ResultType.AllTranslated;
            }
        }
    
    }
}
