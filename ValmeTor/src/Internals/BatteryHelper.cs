/*
 * Holds a fixed table of default values, keyed first by one of twelve setting codes (OVD, CLV,
 * OVR, ECV, BCV, FCV, BVR, LVR, UVR, UVW, LVD, DLV) and then by a battery type joined to a level
 * such as 12V. It turns one type and level into a map from each code to its default.
 * GetDefaultValues builds a fresh map and calls AddDefaultValue once per code. AddDefaultValue
 * forms the lookup key from type and level and adds either the table value, converted to double,
 * or null. Only reads of Table appear here, so every call sees the same values.
 */
namespace ValmeTor.Internals;

/// <summary>
/// Values are written as decimal literals, so entries such as 14.3M hold exactly the written number
/// until AddDefaultValue converts them. SLA, GEL and FLD share one value under ten of the codes but
/// differ under ECV and BCV; for example, ECV gives 14.6, 15 and 14.8 for SLA12, GEL12 and FLD12.
/// </summary>
internal static class BatteryHelper
{

    /// <summary>
    /// Every inner dictionary holds the same 21 keys: twelve VRLA keys (SLA, GEL or FLD followed by
    /// 12, 24, 36 or 48), four LFP keys and five NCM keys, where a cell-count part such as 4S or
    /// 13S belongs to the type and the trailing number is the level. Because the key sets match, a
    /// lookup key either hits under all twelve codes or under none. Within a code the VRLA values
    /// scale with the level; for example, OVD gives 16, 32, 48 and 64 for SLA12 to SLA48. Down the
    /// listed codes they fall: SLA12 goes from 16 under OVD to 10.6 under DLV.
    /// </summary>
    private static Dictionary<string, Dictionary<string, decimal>> Table = new Dictionary<string, Dictionary<string, decimal>>()
    {

        #region OVD 铅酸电池/磷酸铁锂/三元锂

        {
            "OVD", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 16 },
                { "GEL12", 16 },
                { "FLD12", 16 },
                { "SLA24", 32 },
                { "GEL24", 32 },
                { "FLD24", 32 },
                { "SLA36", 48 },
                { "GEL36", 48 },
                { "FLD36", 48 },
                { "SLA48", 64 },
                { "GEL48", 64 },
                { "FLD48", 64 },

                // LFP
                { "LFP4S12", 14.5M },
                { "LFP8S24", 29 },
                { "LFP15S48", 54.7M },
                { "LFP16S48", 58.4M },

                // NCM
                { "LNCM3S12", 12.9M },
                { "LNCM6S24", 25.8M },
                { "LNCM7S24", 30.1M },
                { "LNCM13S48", 55.9M },
                { "LNCM14S48", 60.2M },

            }
        },

        #endregion

        #region CLV 铅酸电池/磷酸铁锂/三元锂

        {
            "CLV", new Dictionary<string, decimal>()
            {
                // VRLA
                {"SLA12",15M},
                {"GEL12",15M},
                {"FLD12",15M},
                {"SLA24",30M},
                {"GEL24",30M},
                {"FLD24",30M},
                {"SLA36",45M},
                {"GEL36",45M},
                {"FLD36",45M},
                {"SLA48",60M},
                {"GEL48",60M},
                {"FLD48",60M},

                // LFP
                { "LFP4S12", 14.3M },
                { "LFP8S24", 28.6M },
                { "LFP15S48", 53.6M },
                { "LFP16S48", 57.2M },

                // NCM
                {"LNCM3S12", 12.7M},
                {"LNCM6S24", 25.5M},
                {"LNCM7S24", 29.7M},
                {"LNCM13S48", 55.2M},
                {"LNCM14S48", 59.5M},

            }
        },

        #endregion

        #region OVR 铅酸电池/磷酸铁锂/三元锂

        {
            "OVR", new Dictionary<string, decimal>()
            {
                // VRLA
                {"SLA12",15M},
                {"GEL12",15M},
                {"FLD12",15M},
                {"SLA24",30M},
                {"GEL24",30M},
                {"FLD24",30M},
                {"SLA36",45M},
                {"GEL36",45M},
                {"FLD36",45M},
                {"SLA48",60M},
                {"GEL48",60M},
                {"FLD48",60M},

                // LFP
                { "LFP4S12", 14.3M },
                { "LFP8S24", 28.6M },
                { "LFP15S48", 53.6M },
                { "LFP16S48", 57.2M },

                // NCM
                {"LNCM3S12", 12.7M},
                {"LNCM6S24", 25.5M},
                {"LNCM7S24", 29.7M},
                {"LNCM13S48", 55.2M},
                {"LNCM14S48", 59.5M},

            }
        },

        #endregion

        #region ECV 铅酸电池/磷酸铁锂/三元锂

        {
            "ECV", new Dictionary<string, decimal>
            {
                // VRLA
                {"SLA12", 14.6M},
                {"GEL12", 15M},
                {"FLD12", 14.8M},
                {"SLA24", 29.2M},
                {"GEL24", 30M},
                {"FLD24", 29.6M},
                {"SLA36", 43.8M},
                {"GEL36", 45M},
                {"FLD36", 44.4M},
                {"SLA48", 58.4M},
                {"GEL48", 60M},
                {"FLD48", 59.2M},

                // LFP
                { "LFP4S12", 14.2M },
                { "LFP8S24", 28.4M },
                { "LFP15S48", 53.3M },
                { "LFP16S48", 56.8M },

                // NCM
                {"LNCM3S12", 12.5M},
                {"LNCM6S24", 25M},
                {"LNCM7S24", 29.1M},
                {"LNCM13S48", 54.2M},
                {"LNCM14S48", 58.3M},
            }
        },

        #endregion

        #region BCV 铅酸电池/磷酸铁锂/三元锂

        {
            "BCV", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 14.4M },
                { "GEL12", 14.2M },
                { "FLD12", 14.6M },
                { "SLA24", 28.8M },
                { "GEL24", 28.4M },
                { "FLD24", 29.2M },
                { "SLA36", 43.2M },
                { "GEL36", 42.6M },
                { "FLD36", 43.8M },
                { "SLA48", 57.6M },
                { "GEL48", 56.8M },
                { "FLD48", 58.4M },

                // LFP
                { "LFP4S12", 14.2M },
                { "LFP8S24", 28.4M },
                { "LFP15S48", 53.3M },
                { "LFP16S48", 56.8M },

                // NCM
                {"LNCM3S12", 12.5M},
                {"LNCM6S24", 25M},
                {"LNCM7S24", 29.1M},
                {"LNCM13S48", 54.2M},
                {"LNCM14S48", 58.3M}

            }
        },

        #endregion

        #region FCV 铅酸电池/磷酸铁锂/三元锂

        {
            "FCV", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 13.8M },
                { "GEL12", 13.8M },
                { "FLD12", 13.8M },
                { "SLA24", 27.6M },
                { "GEL24", 27.6M },
                { "FLD24", 27.6M },
                { "SLA36", 41.4M },
                { "GEL36", 41.4M },
                { "FLD36", 41.4M },
                { "SLA48", 55.2M },
                { "GEL48", 55.2M },
                { "FLD48", 55.2M },

                // LFP
                { "LFP4S12", 13.3M },
                { "LFP8S24", 26.6M },
                { "LFP15S48", 50M },
                { "LFP16S48", 54M },

                // NCM
                {"LNCM3S12", 12M},
                {"LNCM6S24", 24M},
                {"LNCM7S24", 28M},
                {"LNCM13S48", 52M},
                {"LNCM14S48", 56M}

            }
        },

        #endregion

        #region BVR 铅酸电池/磷酸铁锂/三元锂

        {
            "BVR", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 13.2M },

                { "GEL12", 13.2M },
                { "FLD12", 13.2M },
                { "SLA24", 26.4M },

                { "GEL24", 26.4M },
                { "FLD24", 26.4M },
                { "SLA36", 39.6M },

                { "GEL36", 39.6M },
                { "FLD36", 39.6M },
                { "SLA48", 52.8M },

                { "GEL48", 52.8M },
                { "FLD48", 52.8M },

                // LFP
                { "LFP4S12", 13M },
                { "LFP8S24", 26M },
                { "LFP15S48", 49.7M },
                { "LFP16S48", 52M },

                // NCM
                {"LNCM3S12", 11.7M},
                {"LNCM6S24", 23.4M},
                {"LNCM7S24", 27.3M},
                {"LNCM13S48", 50.7M},
                {"LNCM14S48", 54.6M}

            }
        },

        #endregion

        #region LVR 铅酸电池/磷酸铁锂/三元锂

        {
            "LVR", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 12.6M },
                { "GEL12", 12.6M },
                { "FLD12", 12.6M },
                { "SLA24", 25.2M },
                { "GEL24", 25.2M },
                { "FLD24", 25.2M },
                { "SLA36", 37.8M },
                { "GEL36", 37.8M },
                { "FLD36", 37.8M },
                { "SLA48", 50.4M },
                { "GEL48", 50.4M },
                { "FLD48", 50.4M },
                // LFP
                { "LFP4S12", 12.8M },
                { "LFP8S24", 25.6M },
                { "LFP15S48", 48M },
                { "LFP16S48", 51.2M },

                // NCM
                {"LNCM3S12", 11.1M},
                {"LNCM6S24", 22.2M},
                {"LNCM7S24", 25.9M},
                {"LNCM13S48", 48.1M},
                {"LNCM14S48", 51.8M}
            }
        },

        #endregion

        #region UVR 铅酸电池/磷酸铁锂/三元锂

        {
            "UVR", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 12.2M },
                { "GEL12", 12.2M },
                { "FLD12", 12.2M },
                { "SLA24", 24.4M },
                { "GEL24", 24.4M },
                { "FLD24", 24.4M },
                { "SLA36", 36.6M },
                { "GEL36", 36.6M },
                { "FLD36", 36.6M },
                { "SLA48", 48.8M },
                { "GEL48", 48.8M },
                { "FLD48", 48.8M },

                // LFP
                { "LFP4S12", 12.2M },
                { "LFP8S24", 24.4M },
                { "LFP15S48", 45.7M },
                { "LFP16S48", 48.8M },



                // NCM
                {"LNCM3S12", 10.8M},
                {"LNCM6S24", 21.6M},
                {"LNCM7S24", 25.2M},
                {"LNCM13S48", 46.8M},
                {"LNCM14S48", 50.4M}

            }
        },

        #endregion

        #region UVW 铅酸电池/磷酸铁锂/三元锂

        {
            "UVW", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 12M },
                { "GEL12", 12M },
                { "FLD12", 12M },
                { "SLA24", 24M },
                { "GEL24", 24M },
                { "FLD24", 24M },
                { "SLA36", 36M },
                { "GEL36", 36M },
                { "FLD36", 36M },
                { "SLA48", 48M },
                { "GEL48", 48M },
                { "FLD48", 48M },

                // LFP
                { "LFP4S12", 12M },
                { "LFP8S24", 24M },
                { "LFP15S48", 45M },
                { "LFP16S48", 48M },

                // NCM
                {"LNCM3S12", 10.5M},
                {"LNCM6S24", 21M},
                {"LNCM7S24", 24.5M},
                {"LNCM13S48", 45.5M},
                {"LNCM14S48", 49M},

            }
        },

        #endregion

        #region LVD 铅酸电池/磷酸铁锂/三元锂

        {
            "LVD", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 11.1M },
                { "GEL12", 11.1M },
                { "FLD12", 11.1M },
                { "SLA24", 22.2M },
                { "GEL24", 22.2M },
                { "FLD24", 22.2M },
                { "SLA36", 33.3M },
                { "GEL36", 33.3M },
                { "FLD36", 33.3M },
                { "SLA48", 44.4M },
                { "GEL48", 44.4M },
                { "FLD48", 44.4M },

                // LFP
                { "LFP4S12", 11.3M },
                { "LFP8S24", 22.6M },
                { "LFP15S48", 42.5M },
                { "LFP16S48", 45.2M },

                // NCM
                {"LNCM3S12", 9.6M},
                {"LNCM6S24", 19.2M},
                {"LNCM7S24", 22.4M},
                {"LNCM13S48", 41.6M},
                {"LNCM14S48", 44.8M}

            }
        },

        #endregion

        #region DLV 铅酸电池/磷酸铁锂/三元锂

        {
            "DLV", new Dictionary<string, decimal>()
            {
                // VRLA
                { "SLA12", 10.6M },
                { "GEL12", 10.6M },
                { "FLD12", 10.6M },
                { "SLA24", 21.2M },
                { "GEL24", 21.2M },
                { "FLD24", 21.2M },
                { "SLA36", 31.8M },
                { "GEL36", 31.8M },
                { "FLD36", 31.8M },
                { "SLA48", 42.4M },
                { "GEL48", 42.4M },
                { "FLD48", 42.4M },


                // LFP
                { "LFP4S12", 11M },
                { "LFP8S24", 22M },
                { "LFP15S48", 41.5M },
                { "LFP16S48", 44M },

                // NCM
                {"LNCM3S12", 9.3M},
                {"LNCM6S24", 18.6M},
                {"LNCM7S24", 21.7M},
                {"LNCM13S48", 40.3M},
                {"LNCM14S48", 43.4M}

            }
        },

        #endregion

    };

    /// <summary>
    /// Returns twelve entries, one per code, each holding the table value for the joined key or
    /// null when type and level form no known key. Example: type "SLA" with level "12V" gives key
    /// SLA12, so OVD maps to 16, CLV to 15 and DLV to 10.6. Type "LFP" with "12V" gives LFP12,
    /// which is absent, so all twelve values are null. Lithium types must carry the cell count, as
    /// in "LFP4S" with "12V" or "LNCM13S" with "48V".
    /// </summary>
    public static Dictionary<string, double?> GetDefaultValues(string type, string level)
    {
        // A new map for each call means no state carries over between calls. Each code is added
        // once, so none of the Add calls below can meet a duplicate key.
        var dict = new Dictionary<string, double?>();
        // Every code passed in these twelve calls exists in Table, so the Table[key] indexer in
        // AddDefaultValue does not throw for any of them.
        AddDefaultValue("OVD", type, level, ref dict);
        AddDefaultValue("CLV", type, level, ref dict);
        AddDefaultValue("OVR", type, level, ref dict);
        AddDefaultValue("ECV", type, level, ref dict);
        AddDefaultValue("BCV", type, level, ref dict);
        AddDefaultValue("FCV", type, level, ref dict);
        AddDefaultValue("BVR", type, level, ref dict);
        AddDefaultValue("LVR", type, level, ref dict);
        AddDefaultValue("UVR", type, level, ref dict);
        AddDefaultValue("UVW", type, level, ref dict);
        AddDefaultValue("LVD", type, level, ref dict);
        AddDefaultValue("DLV", type, level, ref dict);
        // The caller owns the returned map; later changes to it do not touch Table, because only
        // converted double values were copied in.
        return dict;
    }

    /// <summary>
    /// Preconditions: key must be a code present in Table, or the indexer throws
    /// KeyNotFoundException. level must not be null, or TrimEnd throws NullReferenceException. dict
    /// must not already contain key, because Dictionary.Add throws ArgumentException on a
    /// duplicate.
    /// </summary>
    internal static void AddDefaultValue(string key, string type, string level, ref Dictionary<string, double?> dict)
    {
        // TrimEnd strips every trailing v or V, so "48V", "48v" and "48" all give 48, and "12vV"
        // gives 12. Spaces and other suffixes stay, so type SLA with "12 V" gives "SLA12 ", which
        // matches nothing. The default string comparer is case-sensitive, so "sla" with "12V" also
        // misses.
        var k = $"{type}{level.TrimEnd('v', 'V')}";
        // A miss is not an error: the code is still added, with null. This keeps GetDefaultValues
        // returning all twelve codes whether or not the type and level are known.
        if (Table[key].TryGetValue(k, out var value))
        {
            dict.Add(key, decimal.ToDouble(value));
        }
        else
        {
            // A null value marks "no default for this type and level" and keeps the code present
            // in the map, which a missing key would not.
            dict.Add(key, null);
        }
    }

}
