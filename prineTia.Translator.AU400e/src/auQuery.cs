/*
 * Parses a query frame by fixed offsets: rack 3–6, cup 7–8, sample type 9, sample number 10–13,
 * and the sample ID from 14 up to the ETX byte. It returns a new instance, and auOrder writes
 * these fields back out.
 */
using prineTia.Framework;

namespace prineTia.Translator.AU400e
{
    public class auQuery
    {
        public auQuery()
        {
        }
        public string rack;
        public string cup;
        public string sampleType;
        public string sampleNo;
        public string sampleID;
        public auQuery deSerailize(PacketBuffer pb_)
        {
            auQuery qry = new auQuery();
            qry.rack = pb_.GetRangeCopyAsString(3, 4);
            qry.cup = pb_.GetRangeCopyAsString(7, 2);
            qry.sampleType = pb_.GetRangeCopyAsString(9, 1);
            qry.sampleNo = pb_.GetRangeCopyAsString(10, 4);
            int etxPos = pb_.GetPatternPosition((byte)eAstmControlChar.ETX);
            qry.sampleID = pb_.GetRangeCopyAsString(14, etxPos - 14);
            return qry;
        }
    }
}
