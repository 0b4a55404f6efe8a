/*
 * Holds CANopen-style register tables as `string[,]` arrays, one row per register with four
 * columns: index, subindex, value, and a description that begins with a parenthesized type tag
 * such as "(U16)". Extension methods on `string[,]` look rows up by exact string match of index
 * and subindex. `GetTypeAndLength` extracts the type tag, `ReadRegister` returns the value column
 * and `WriteRegister` overwrites it. Each method scans rows in order and acts on the first match
 * only. All tables are public static mutable fields, so a write through any caller is seen by
 * every later reader of that same array.
 */
using System;
using System.Linq;
using System.Windows.Forms;


namespace CANLibrary
{
    public static class CANArray
    {
        /// <summary>
        /// Returns a type tag string such as "U32" for the given register; matching is ordinal and
        /// case-sensitive, so "1a00" will not find "1A00", and a null table throws at `GetLength`.
        /// </summary>
        public static string GetTypeAndLength(this string[,] targetObject, string Index, string SubIndex)
        {
            // These hard-coded cases are checked before the table and ignore its contents. Index
            // "1010" with any subindex yields "String", even though `CANBaseArrayV4` tags 1010.02
            // and 1010.03 as "(U32)". Index "300F" yields "U8", although `CANAccelArray` tags
            // 300F.00 as "(H8)". Only 23FF also requires subindex "00".
            if (Index == "23FF" && SubIndex == "00")
            {
                return "U32";
            }
            else if (Index == "1010") { return "String"; }
            else if (Index == "300F" || Index == "2301") { return "U8"; }
            else
            {
                // Linear scan over the rows; if an index/subindex pair appears twice, only the
                // first row is ever used.
                for (int i = 0; i < targetObject.GetLength(0); i++)
                {
                    if (targetObject[i, 0] == Index)
                    {
                        if (targetObject[i, 1] == SubIndex)
                        {
                            // Takes the text between the leading "(" and the first ")". Example:
                            // "(U16)Set event time" has ")" at position 4, so Substring(1, 3)
                            // gives "U16". For "(H32)(Index: 6401h, ...)" the first ")" is at 4,
                            // giving "H32". Every description must start with a one-character
                            // opener and contain ")", otherwise `Substring` gets a negative length
                            // and throws.
                            return targetObject[i, 3].Substring(1, (targetObject[i, 3].IndexOf(")") - 1));
                        }
                    }
                }
                // A miss returns this message in place of a type name, with no dialog and no
                // exception. Callers must compare against known type names to tell the two apart.
                return "Register not found in index" + "\nRegister: " + Index + "." + SubIndex;
            }
        }
        /// <summary>
        /// Returns the value column of the first matching row. Most tables start that column as "",
        /// so reading before any write returns an empty string, not "Not found".
        /// </summary>
        public static string ReadRegister(this string[,] targetObject, string Index, string SubIndex)
        {
            for (int i = 0; i < targetObject.GetLength(0); i++)
            {
                if (targetObject[i, 0] == Index)
                {
                    if (targetObject[i, 1] == SubIndex)
                    {
                        return targetObject[i, 2];
                    }
                }
            }
            // `MessageBox.Show` is modal and blocks the calling thread until the user dismisses
            // it. Only then does the "Not found" sentinel come back to the caller.
            MessageBox.Show("Register not found for update" + "\nRegister: " + Index + "." + SubIndex);
            return "Not found";

        }

        /// <summary>
        /// Overwrites the value column of the first matching row in place. Because the tables are
        /// shared static arrays, the new value is visible to every other reader of the same array.
        /// </summary>
        public static void WriteRegister(this string[,] targetObject, string Index, string SubIndex, string Value)
        {
            for (int i = 0; i < targetObject.GetLength(0); i++)
            {
                if (targetObject[i, 0] == Index)
                {
                    if (targetObject[i, 1] == SubIndex)
                    {
                        targetObject[i, 2] = Value;
                        // Returning here is what keeps the not-found dialog below from appearing
                        // after a successful write. Without it, the loop would fall through to the
                        // `MessageBox` every time.
                        return;
                    }
                }
            }
            // A failed write only shows a dialog; nothing is returned or thrown, so the caller
            // cannot detect the miss in code.
            MessageBox.Show("Register not found for update" + "\nRegister: " + Index + "." + SubIndex + "\nValue: " + Value);
        }

        /// <summary>
        /// Null until some caller assigns an array to it. Calling any of the extension methods on
        /// it while it is null throws at `GetLength(0)`.
        /// </summary>
        public static string[,] SensorRegister;
        /// <summary>
        /// Communication and identity registers with empty value columns. Each description's
        /// parenthesized prefix is what `GetTypeAndLength` returns for that row, unless an override
        /// in that method applies.
        /// </summary>
        public static string[,] CANBaseArrayV5 = {
              {"1017","00","","(U16)Set event time for heartbeat"}
            ,{"1018","02","","(H32)Product Code"}
            ,{"1018","03","","(H32)Firmware Version from sensor"}
            ,{"1018","04","","(U32)Serial Number of the sensor in 32 bit, unique."}
            ,{"1800","01","","(H32)Disable event-mode TPDO1"}
            ,{"1800","02","","(H8)Enable sync-mode for TPDO1"}
            ,{"1800","03","","(U16)inhibit time TPDO1"}
            ,{"1800","05","","(U16)Set event time for TPDO1"}
            ,{"1801","01","","(H32)Disable event-mode TPDO2"}
            ,{"1801","02","","(H8)Enable sync-mode for TPDO2"}
            ,{"1801","03","","(U16)inhibit time TPDO2"}
            ,{"1801","05","","(U16)Set event time for TPDO2"}
            ,{"1A00","01","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"1A00","02","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"1A01","01","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"1A01","02","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"1F80","00","","(H32)NMT startup"}
            ,{"3000","00","","(U8)Set node-ID"}
            ,{"3001","00","","(U8)Set Baudrate"}
            ,{"3009","00","","(U8)lookup table enable"}
            ,{"300E","00","","(U16)Output Filter"}
            };
        /// <summary>
        /// Unlike `CANBaseArrayV5`, this table also lists 1000, 1001, 1010 and 1018.01. Lookups of
        /// its 1010 rows get "String" from `GetTypeAndLength` rather than the "(U32)" written here.
        /// </summary>
        public static string[,] CANBaseArrayV4 = {
              {"1000","00","","(U32)Device Type"}
            ,{"1001","00","","(U8)Error Register"}
            ,{"1010","02","","(U32)Save Communication parameters in EEPROM"}
            ,{"1010","03","","(U32)Save Application Parameters in EEPROM"}
            ,{"1017","00","","(U16)Set event time for heartbeat"}
            ,{"1018","01","","(H32)Vendor ID (000001BDh)"}
            ,{"1018","02","","(H32)Product Code"}
            ,{"1018","03","","(H32)Firmware Version from sensor"}
            ,{"1018","04","","(U32)Serial Number of the sensor in 32 bit, unique."}
            ,{"1800","02","","(H8)Enable sync-mode for TPDO1"}
            ,{"1800","05","","(U16)Set event time for TPDO1"}
            ,{"1801","02","","(H8)Enable sync-mode for TPDO2"}
            ,{"1801","05","","(U16)Set event time for TPDO2"}
            ,{"1F80","00","","(H32)NMT startup"}
            ,{"1A00","01","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"1A00","02","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"1A01","01","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"1A01","02","","(H32)(Index: 6401h, Subindex: 0xh, length in bits:10h)"}
            ,{"2300","00","","(H8)Manufacturer specific parameters in EEPROM"}
            ,{"3000","00","","(U8)Set node-ID"}
            ,{"3001","00","","(U8)Set Baudrate"}
            ,{"300E","00","","(U16)Output Filter"}
            };
        /// <summary>
        /// Rows are not sorted by index. The lookups scan linearly and only need each
        /// index/subindex pair to be unique, so row order matters only when duplicates exist. The
        /// ranges in the descriptions are text only and are not enforced by any method here.
        /// </summary>
        public static string[,] CAN360Array = {
             {"6401","01","","(U16)Angle normal (0 to +35999)"},
            {"6401","02","","(U16)Angle reversed (+35999 to 0)"},
            {"6401","03","","(S16)Angle normal (-17999 to +18000)"},
            {"6401","04","","(S16)Angle reversed (+17999 to -18000)"},
            {"6401","05","","(U16)Raw counts X-sensor (0 to 2047)"},
            {"6401","06","","(U16)Raw counts Y-sensor (0 to 2047)"},
            {"6401","07","","(S16)Sensor temperature"},
            {"6401","08","","(S16)Outside temperature"},
            {"6401","09","","(U16)Cross Z-axis displacement"},
            {"3006","00","","(S8)Enable temperature compensation"},
            {"300A","00","","(S8)Temperature offset"},
            {"3010","00","","(U32)Offset after center adjustment" },
            {"3012","00","","(U16)Limit for zerocal"},
            {"3014","00","","(U32)Input filter"},
            {"3002","00","","(S8)offset correction for positive X-axis"},
            {"3004","00","","(S8)offset correction for positive Y-axis"},
            {"3003","00","","(S8)gain correction for X-axis"},
            {"3005","00","","(S8)gain correction for Y-axis"},
            {"300C","00","","(S8)offset correction for negative X-axis"},
            {"300D","00","","(S8)offset correction for negative Y-axis"},
            };
        /// <summary>
        /// Shares indexes 6401 and 3002–3014 with `CAN360Array` but with different type tags (for
        /// example 3010.00 is "S16" here and "U32" there). The result of a lookup therefore depends
        /// on which array it is called on.
        /// </summary>
        public static string[,] CAN90Array = {
            {"6401","01","","(S16)X-angle normal (-9000 to +9000)"},
            {"6401","02","","(S16)Y-angle normal (-9000 to +9000)"},
            {"6401","03","","(S16)X-angle reversed (+9000 to -9000)"},
            {"6401","04","","(S16)Y-angle reversed (+9000 to -9000)"},
            {"6401","05","","(U16)Raw counts X-sensor (0 to 2047)"},
            {"6401","06","","(U16)Raw counts Y-sensor (0 to 2047)"},
            {"3010","00","","(S16)Offset X-axis after center adjustment" },
            {"3011","00","","(S16)Offset Y-axis after center adjustment" },
            {"3012","00","","(U16)Center adjustment range limit X-axis"},
            {"3013","00","","(U16)Center adjustment range limit Y-axis" },
            {"3014","00","","(U8)Input filter" },
            {"3002","00","","(S8)offset correction for X-axis"},
            {"3004","00","","(S8)offset correction for Y-axis"},
            {"3003","00","","(S8)gain correction for X-axis positive"},
            {"3005","00","","(S8)gain correction for Y-axis positive"},
            {"300C","00","","(S8)gain correction for negative X-axis"},
            {"300D","00","","(S8)gain correction for negative Y-axis"},
            };
        
        /// <summary>
        /// Subindex "0A" is uppercase, so callers must pass "0A" to match it. The "(H8)" tag on
        /// 300F.00 is never reached by `GetTypeAndLength`, because its 300F override returns "U8"
        /// first.
        /// </summary>
        public static string[,] CANAccelArray = {
            {"6401","01","","(S16)X-acceleration average within interval* (-8000 to +8000)"},
            {"6401","02","","(S16)Y-acceleration average within interval* (-8000 to +8000)"},
            {"6401","03","","(U16)X-acceleration RMS** value within interval* (to +8000)"},
            {"6401","04","","(U16)Y-acceleration RMS** value within interval* (to +8000)"},
            {"6401","05","","(U16)X-acceleration peak-to-peak within interval* (0 to +16000)"},
            {"6401","06","","(U16)Y-acceleration peak-to-peak within interval* (0 to +16000)"},
            {"6401","07","","(S16)X-acceleration lowest value within interval* (-8000 to +8000)"},
            {"6401","08","","(S16)Y-acceleration lowest value within interval* (-8000 to +8000)"},
            {"6401","09","","(S16)X-acceleration highest value within interval* (-8000 to +8000)"},
            {"6401","0A","","(S16)Y-acceleration highest value within interval* (-8000 to +8000)"},
            {"300F","00","","(H8)center adjustment" },
            {"3010","00","","(S16)Offset X-axis after zero adjustment" },
            {"3011","00","","(S16)Offset Y-axis after zero adjustment" },
            {"3012","00","","(U16)Zero adjustment range limit X-axis"},
            {"3013","00","","(U16)Zero adjustment range limit Y-axis"}
        };
      
        /// <summary>
        /// The only table whose value column is prefilled, so `ReadRegister` returns these strings
        /// before any write. Each "Number of entries" row under 1381–1384 holds "16", matching its
        /// subindexes 01 through 10 hex (sixteen rows each). Likewise 6200.00 holds "3" for its
        /// three preset rows 01–03.
        /// </summary>
        public static string[,] CANBaseArraySafety = {
            {"1018","02","No sensor Connected","(H32)Product Code"},
            {"1018","03","0","(H32)Firmware Version from sensor"},
            {"1018","04","0","(U32)Serial Number of the sensor in 32 bit, unique."},
            {"1301","01","1","(U8)Enable TSRDO1(0=off,1=tx,2=rx)"},
            {"1301","02","80","(U16)Safetyguard cycle time"},
            {"1301","03","20","(U8)Safety relevant validation time"},
            {"1301","05","101","(H32)COB-ID1"},
            {"1301","06","102","(H32)COB-ID2"},
            {"1302","01","0","(U8)Enable TSRDO2(0=off,1=tx,2=rx)"},
            {"1302","02","80","(U16)Safetyguard cycle time"},
            {"1302","03","20","(U8)Safety relevant validation time"},
            {"1302","05","103","(H32)COB-ID1"},
            {"1302","06","104","(H32)COB-ID2"},
            {"1303","01","0","(U8)Enable RSRDO1(0=off,1=tx,2=rx)"},
            {"1303","02","80","(U16)Safetyguard cycle time"},
            {"1303","03","20","(U8)Safety relevant validation time"},
            {"1303","05","101","(H32)COB-ID1"},
            {"1303","06","102","(H32)COB-ID2"},
            {"1304","01","0","(U8)Enable RSRDO2(0=off,1=tx,2=rx)"},
            {"1304","02","80","(U16)Safetyguard cycle time"},
            {"1304","03","20","(U8)Safety relevant validation time"},
            {"1304","05","103","(H32)COB-ID1"},
            {"1304","06","104","(H32)COB-ID2"},
            {"1381","00","16","(U8)Number of entries"},
            {"1381","01","62100108","(H32)Plain data 1"},
            {"1381","02","62110108","(H32)Invers data 1"},
            {"1381","03","62100208","(H32)Plain data 2"},
            {"1381","04","62110208","(H32)Invers data 2"},
            {"1381","05","62200108","(H32)Plain data 3"},
            {"1381","06","62210108","(H32)Invers data 3"},
            {"1381","07","62200208","(H32)Plain data 4"},
            {"1381","08","62210208","(H32)Invers data 4"},
            {"1381","09","0","(H32)Plain data 5"},
            {"1381","0A","0","(H32)Invers data 5"},
            {"1381","0B","0","(H32)Plain data 6"},
            {"1381","0C","0","(H32)Invers data 6"},
            {"1381","0D","0","(H32)Plain data 7"},
            {"1381","0E","0","(H32)Invers data 7"},
            {"1381","0F","0","(H32)Plain data 8"},
            {"1381","10","0","(H32)Invers data 8"},
            {"1382","00","16","(U8)Number of entries"},
            {"1382","01","0","(H32)Plain data 1"},
            {"1382","02","0","(H32)Invers data 1"},
            {"1382","03","0","(H32)Plain data 2"},
            {"1382","04","0","(H32)Invers data 2"},
            {"1382","05","0","(H32)Plain data 3"},
            {"1382","06","0","(H32)Invers data 3"},
            {"1382","07","0","(H32)Plain data 4"},
            {"1382","08","0","(H32)Invers data 4"},
            {"1382","09","0","(H32)Plain data 5"},
            {"1382","0A","0","(H32)Invers data 5"},
            {"1382","0B","0","(H32)Plain data 6"},
            {"1382","0C","0","(H32)Invers data 6"},
            {"1382","0D","0","(H32)Plain data 7"},
            {"1382","0E","0","(H32)Invers data 7"},
            {"1382","0F","0","(H32)Plain data 8"},
            {"1382","10","0","(H32)Invers data 8"},
            {"1383","00","16","(U8)Number of entries"},
            {"1383","01","0","(H32)Plain data 1"},
            {"1383","02","0","(H32)Invers data 1"},
            {"1383","03","0","(H32)Plain data 2"},
            {"1383","04","0","(H32)Invers data 2"},
            {"1383","05","0","(H32)Plain data 3"},
            {"1383","06","0","(H32)Invers data 3"},
            {"1383","07","0","(H32)Plain data 4"},
            {"1383","08","0","(H32)Invers data 4"},
            {"1383","09","0","(H32)Plain data 5"},
            {"1383","0A","0","(H32)Invers data 5"},
            {"1383","0B","0","(H32)Plain data 6"},
            {"1383","0C","0","(H32)Invers data 6"},
            {"1383","0D","0","(H32)Plain data 7"},
            {"1383","0E","0","(H32)Invers data 7"},
            {"1383","0F","0","(H32)Plain data 8"},
            {"1383","10","0","(H32)Invers data 8"},
            {"1384","00","16","(U8)Number of entries"},
            {"1384","01","0","(H32)Plain data 1"},
            {"1384","02","0","(H32)Invers data 1"},
            {"1384","03","0","(H32)Plain data 2"},
            {"1384","04","0","(H32)Invers data 2"},
            {"1384","05","0","(H32)Plain data 3"},
            {"1384","06","0","(H32)Invers data 3"},
            {"1384","07","0","(H32)Plain data 4"},
            {"1384","08","0","(H32)Invers data 4"},
            {"1384","09","0","(H32)Plain data 5"},
            {"1384","0A","0","(H32)Invers data 5"},
            {"1384","0B","0","(H32)Plain data 6"},
            {"1384","0C","0","(H32)Invers data 6"},
            {"1384","0D","0","(H32)Plain data 7"},
            {"1384","0E","0","(H32)Invers data 7"},
            {"1384","0F","0","(H32)Plain data 8"},
            {"1384","10","0","(H32)Invers data 8"},
            {"13FE","00","0","(H8)CRC valide"},
            {"13FF","01","0","(H16)CRC Over TSRDO1 com. param."},
            {"13FF","02","0","(H16)CRC Over TSRDO2 com. param."},
            {"13FF","03","0","(H16)CRC Over RSRDO1 com. param."},
            {"13FF","04","0","(H16)CRC Over RSRDO2 com. param."},
            {"3000","01","1","(U8)NodeID"},
            {"6200","00","3","(U8)Number of entries"},
            {"6200","01","0","(H16)Preset value 1"},
            {"6200","02","0","(H16)Preset value 2"},
            {"6200","03","0","(H16)Preset value 3"},
            {"63FE","00","0","(H8)CRC valide"},
            {"63FF","01","0","(H16)CRC value"}
        };
    }
}
