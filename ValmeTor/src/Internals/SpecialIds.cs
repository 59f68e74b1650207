/*
 * Holds the string keys used to look up entries in a station's data pack.
 */
namespace ValmeTor.Internals; 

internal class SpecialIds {
  internal const string OVD = "OVD";
  internal const string CLV = "CLV";
  internal const string OVR = "OVR";
  internal const string ECV = "ECV";
  internal const string BCV = "BCV";
  internal const string FCV = "FCV";
  internal const string BVR = "BVR";
  internal const string LVR = "LVR";
  internal const string UVR = "UVR";
  internal const string UVW = "UVW";
  internal const string LVD = "LVD";
  internal const string DLV = "DLV";
  internal const string VLEVEL = "VLEVEL";
  internal const string VTYPE = "VTYPE";
  internal const string tempcmpcoe = "tempcmpcoe";
  internal const string sysdeviceparareservel = "sysdeviceparareservel";
  internal const string crtrattedbatvolt = "crtrattedbatvolt";
  internal const string VLEVELFilter = "VLEVELFilter";

  /// <summary>
  /// Each day, month and year key here is also a prefix. The same text with a numeric suffix from 1
  /// to 19 names a further entry that gets summed.
  /// </summary>
  internal const string MONTH_POWER_CONSUMPTION = "monthPowerConsumption";
  internal const string YEAR_POWER_CONSUMPTION = "yearPowerConsumption";
  internal const string DAY_POWER_CONSUMPTION = "dayPowerConsumption";
  internal const string TOTAL_POWER_CONSUMPTION = "totalPowerConsumption";
  internal const string MONTH_POWER_GENERATION = "monthPowerGeneration";
  internal const string YEAR_POWER_GENERATION = "yearPowerGeneration";
  internal const string DAY_POWER_GENERATION = "dayPowerGeneration";
  internal const string TOTAL_POWER_GENERATION = "totalPowerGeneration";

  internal const string MODEL_LIMITATIONS = "ModelLimitations";

  /// <summary>
  /// A real-time pack carrying this key updates the station's online flag.
  /// </summary>
  internal const string equipmentStatus = "equipmentStatus";
}
