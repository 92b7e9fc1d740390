/*
 * Converts between a Mac and a nine-character serial number made of the prefix, one year digit
 * that indexes the year table, and a six-digit decimal sequence.
 */
using System;

namespace SetConnection.TalvaVel.BtAdapter {
    public class SnMacConverter {
        private static readonly int SN_TOTAL_LENGTH  = 9;
        private static readonly int SN_YEAR_INDEX    = 2;
        private static readonly int SN_SEQUENCE_INDEX = 3;

        private string mSnPrefix;
        private byte[] mMacYearTbl;

        public SnMacConverter(string prefix, byte[] yearTbl) {
            mSnPrefix = prefix;
            mMacYearTbl = yearTbl;
        }

        public Mac toMac(string sn) {
            // Any other length or prefix yields null rather than an exception.
            if ((sn.Length != SN_TOTAL_LENGTH) || (!sn.StartsWith(mSnPrefix))) {
                return null;
            }

            int year   = (int) Char.GetNumericValue(sn[SN_YEAR_INDEX]);
            // For example, with prefix BN, "BN3000123" takes table entry 3 as the year byte and
            // 123 as the sequence; non-numeric text makes Convert.ToUInt32 throw.
            uint seq   = Convert.ToUInt32(sn.Substring(SN_SEQUENCE_INDEX));
            Mac mac    = new Mac();
            mac.Year   = mMacYearTbl[year];
            mac.Sequence = seq;
            return mac;
        }

        public string toSn(Mac mac) {
            string yearStr = getYearStrFromMac(mac);
            string seqStr  = getSequenceStrFromMac(mac);
            // Null when the year byte is missing from the table; otherwise year index 3 with
            // sequence 123 gives the prefix plus "3" plus "000123".
            if ((yearStr == null) || (seqStr == null)) { return null; }
            return mSnPrefix + yearStr + seqStr;
        }

        public bool isValidMac(Mac mac) {
            byte year = mac.Year;
            if (Array.IndexOf(mMacYearTbl, year) != -1) { return true; }
            return false;
        }

        private string getYearStrFromMac(Mac mac) {
            byte macYear = mac.Year;
            for (int idx=0; idx<mMacYearTbl.Length; idx++) {
                // The lowest matching index wins when a byte occurs more than once in the table.
                if (macYear.Equals(mMacYearTbl[idx])) { return idx.ToString(); }
            }
            return null;
        }

        private string getSequenceStrFromMac(Mac mac) {
            return mac.Sequence.ToString("D6");
        }
    }
}
