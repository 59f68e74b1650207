/*
 * Stores a history header in the LiteDB "history" collection as eight JSON text columns, each
 * describing a list of HistoryHeaderRecord entries, and decodes those lists only when they are
 * needed. Each text setter swaps in a new Lazy, so the JSON for a category is parsed the first
 * time Check or GetList reads it. Check reports which categories are non-empty as combined
 * HistoryHeaderType bits, and GetList returns one category's list. ReadData on a
 * HistoryHeaderRecord turns a slice of raw bytes into a display value. HistoryHeaderRecordVm wraps
 * one enable switch for binding and reports Enable changes through its own event, except changes
 * made through SetEnable.
 */
using CoreLib.DataStorage;
using CoreLib.Wpf;
using CoreLib.Wpf.Mvvm;
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace ValmeTor.Models
{

    /// <summary>
    /// 历史数据 Header Table
    /// </summary>
    [CollectionDefinition("history")]
    internal class HistoryHeader : ILiteDbDto
    {
        [LiteDB.BsonId(true)]
        public Guid Id { get; set; } = Guid.Empty;

        /// <summary>
        /// Shared by every Deserialize call: relaxed escaping, JSON comments skipped on read, and
        /// compact output.
        /// </summary>
        private static JsonSerializerOptions jsonOption = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            ReadCommentHandling = JsonCommentHandling.Skip,
            WriteIndented = false
        };

        /// <summary>
        /// Starts as an empty list so Check and GetList work before His is ever set.
        /// </summary>
        Lazy<IReadOnlyList<HistoryHeaderRecord>> hisLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? his;
        public string? His
        {
            get => his;
            set
            {
                his = value;
                // The new Lazy drops any list parsed from the previous text, so the new value is
                // parsed on the next read; a JSON error therefore surfaces in Check or GetList,
                // not in this setter.
                hisLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(his));
            }
        }

        /// <summary>
        /// Same pattern as His: an empty list until HourReport is assigned, then rebuilt from that
        /// text.
        /// </summary>
        Lazy<IReadOnlyList<HistoryHeaderRecord>> hourReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? hourReport;
        public string? HourReport
        {
            get => hourReport;
            set
            {
                hourReport = value;
                hourReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(hourReport));
            }
        }

        Lazy<IReadOnlyList<HistoryHeaderRecord>> dayReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? dayReport;
        public string? DayReport
        {
            get => dayReport;
            set
            {
                dayReport = value;
                dayReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(dayReport));
            }
        }

        Lazy<IReadOnlyList<HistoryHeaderRecord>> monthReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? monthReport;
        public string? MonthReport
        {
            get => monthReport;
            set
            {
                monthReport = value;
                monthReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(monthReport));
            }
        }

        Lazy<IReadOnlyList<HistoryHeaderRecord>> yearReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? yearReport;
        public string? YearReport
        {
            get => yearReport;
            set
            {
                yearReport = value;
                yearReportLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(yearReport));
            }
        }

        Lazy<IReadOnlyList<HistoryHeaderRecord>> errorsLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? errors;
        public string? Errors
        {
            get => errors;
            set
            {
                errors = value;
                errorsLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(errors));
            }
        }

        Lazy<IReadOnlyList<HistoryHeaderRecord>> alertsLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? alerts;
        public string? Alerts
        {
            get => alerts;
            set
            {
                alerts = value;
                alertsLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(alerts));
            }
        }

        Lazy<IReadOnlyList<HistoryHeaderRecord>> eventsLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => new List<HistoryHeaderRecord>());

        string? events;
        public string? Events
        {
            get => events;
            set
            {
                events = value;
                eventsLazy = new Lazy<IReadOnlyList<HistoryHeaderRecord>>(() => Deserialize(events));
            }
        }


        public object GetId() => Id;

        public void SetId(object Id) => throw new NotImplementedException();

        /// <summary>
        /// Forces every category's Lazy, so all eight JSON columns are parsed here. For example,
        /// His holding two records and Errors one, with all others empty, gives HIS | ERRORS; a
        /// header with nothing set gives None.
        /// </summary>
        public HistoryHeaderType Check()
        {
            HistoryHeaderType f = HistoryHeaderType.None;

            if (hisLazy.Value.Any())
            {
                f |= HistoryHeaderType.HIS;
            }
            if (hourReportLazy.Value.Any())
            {
                f |= HistoryHeaderType.HOURREPORT;
            }
            if (dayReportLazy.Value.Any())
            {
                f |= HistoryHeaderType.DAYREPORT;
            }
            if (monthReportLazy.Value.Any())
            {
                f |= HistoryHeaderType.MONTHREPORT;
            }
            if (yearReportLazy.Value.Any())
            {
                f |= HistoryHeaderType.YEARREPORT;
            }
            if (errorsLazy.Value.Any())
            {
                f |= HistoryHeaderType.ERRORS;
            }
            if (alertsLazy.Value.Any())
            {
                f |= HistoryHeaderType.ALERTS;
            }
            if (eventsLazy.Value.Any())
            {
                f |= HistoryHeaderType.EVENTS;
            }

            return f;
        }

        /// <summary>
        /// Takes exactly one category; None or a combination such as HIS | ERRORS matches no arm
        /// and throws ArgumentException. Returns the cached parsed list, so repeated calls return
        /// the same instance until the matching text property is set again.
        /// </summary>
        public IReadOnlyList<HistoryHeaderRecord> GetList(HistoryHeaderType type)
        {
            IReadOnlyList<HistoryHeaderRecord> list = type switch
            {
                HistoryHeaderType.HIS => hisLazy.Value,
                HistoryHeaderType.HOURREPORT => hourReportLazy.Value,
                HistoryHeaderType.DAYREPORT => dayReportLazy.Value,
                HistoryHeaderType.MONTHREPORT => monthReportLazy.Value,
                HistoryHeaderType.YEARREPORT => yearReportLazy.Value,
                HistoryHeaderType.ERRORS => errorsLazy.Value,
                HistoryHeaderType.ALERTS => alertsLazy.Value,
                HistoryHeaderType.EVENTS => eventsLazy.Value,
                _ => throw new ArgumentException(nameof(type))
            };

            return list;
        }

        /// <summary>
        /// Null or empty text gives an empty list, and so does the JSON literal null, for which the
        /// serializer returns null; malformed JSON throws from JsonSerializer.
        /// </summary>
        private static IReadOnlyList<HistoryHeaderRecord> Deserialize(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new List<HistoryHeaderRecord>();
            }

            return JsonSerializer.Deserialize<List<HistoryHeaderRecord>>(value, jsonOption) ?? new List<HistoryHeaderRecord>();
        }

        /// <summary>
        /// Uses the zh-Hans culture only when v is exactly "zh-Hans" and "en" otherwise, then reads
        /// the resource named after the enum value; for example, HIS reads
        /// "Text_HistoryHeaderType_HIS".
        /// </summary>
        internal static string GetHistoryHeaderTypeTrans(HistoryHeaderType type, string v)
        {
            var cc = v switch
            {
                "zh-Hans" => new System.Globalization.CultureInfo("zh-Hans"),
                _ => new System.Globalization.CultureInfo("en")
            };

            return Resources.Language.Resources.ResourceManager.GetString($"Text_HistoryHeaderType_{type}", cc)!;
        }
    }

    /// <summary>
    /// 数据（不在此处实现INotifyPropertyChanged）
    /// </summary>
    internal class HistoryHeaderRecord
    {
        /// <summary>
        /// Not serialized; chosen on each read from the current application language, so it follows
        /// a language switch without reloading: TableNameZ for "zh-Hans", TableNameE for any other
        /// language.
        /// </summary>
        [JsonIgnore]
        public string TableName
        {
            get
            {
                if (Application.Current.GetCurrentLang() == "zh-Hans")
                {
                    return TableNameZ!;
                }
                else
                {
                    return TableNameE!;
                }
            }
        }

        /// <summary>
        /// Appends the unit in parentheses only when Unit is non-empty: TableName "Speed" with Unit
        /// "rpm" gives "Speed(rpm)", and with no unit just "Speed".
        /// </summary>
        [JsonIgnore]
        public string TableNameWithUnit
        {
            get
            {
                if (!string.IsNullOrEmpty(Unit))
                {
                    return TableName + "(" + Unit + ")";
                }
                return TableName;
            }
        }

        public string? TableNameZ { get; set; }
        public string? TableNameE { get; set; }
        public int ByteIndex { get; set; }
        public int ByteLength { get; set; }
        public string? Unit { get; set; }
        public string? DataFormat { get; set; }
        public string? Multiple { get; set; }
        public ushort[]? Bits { get; set; }
        public Dictionary<string, HistoryHeaderRecordDescription>? Parameter { get; set; }

        /// <summary>
        /// Decodes span by passing the resolved DataType, the scaling text and, for bit fields, a
        /// bit range to RawPointData.GetDataCore2, then post-processes the result. Returns either
        /// the decoded object or a string with a parameter description appended.
        /// </summary>
        public object? ReadData(Span<byte> span)
        {
            // Each "%s" in Multiple becomes "[x]" before the text reaches GetDataCore2, so "%s/10"
            // becomes "[x]/10"; a null or empty Multiple passes null.
            string? mu = string.IsNullOrEmpty(Multiple) ? null : Multiple?.Replace("%s", "[x]");
            // The format label must match one of these texts exactly; a null or unknown label
            // throws NotSupportedException before any byte is read.
            DataType dt = DataFormat switch
            {
                "16位 无符号" => DataType.DT_16位_无符号,
                "16位 有符号" => DataType.DT_16位_有符号,
                "16位 BCD" => DataType.DT_16位_BCD,
                "32位 有符号(AB CD)" => DataType.DT_32位_有符号_AB_CD,
                "32位 有符号(CD AB)" => DataType.DT_32位_有符号_CD_AB,
                "32位 有符号(DC BA)" => DataType.DT_32位_有符号_DC_BA,
                "32位 无符号(AB CD)" => DataType.DT_32位_无符号_AB_CD,
                "32位 无符号(CD AB)" => DataType.DT_32位_无符号_CD_AB,
                "32位 无符号(DC BA)" => DataType.DT_32位_无符号_DC_BA,
                "32位 BCD" => DataType.DT_32位_BCD,
                "字符串" => DataType.DT_字符串,
                "16位 时分秒" => DataType.DT_16位时分,
                "48位 时分秒" => DataType.DT_48位时分秒,
                "48位 年月日 时分秒" => DataType.DT_48位年月日时分秒,
                "96位 年月日时分秒" => DataType.DT_96位年月日时分秒,
                "多位" => DataType.DT_多位,
                _ => throw new NotSupportedException()
            };

            // Only the 多位 format builds a bit range, taking S from Bits[0] and E from Bits[1], so
            // that format needs Bits with at least two entries; every other format passes null.
            BitArrayDTO? bitArrayDTO = dt == DataType.DT_多位 ? new BitArrayDTO() { S = Bits![0], E = Bits![1] } : null;

            // The out value is discarded, and a null result becomes a NullReferenceException, so
            // the code below always has an object.
            var obj = Internals.RawPointData.GetDataCore2(dt, span, bitArrayDTO, mu, out _) ?? throw new NullReferenceException();

            // The date-time result is replaced by its text in the resource date-time format, so
            // the parameter lookup below matches that text.
            if (dt == DataType.DT_96位年月日时分秒)
            {
                obj = ((DateTime)obj).ToString(Resources.Language.Resources.Format_DateTime);
            }

            // Parameter keys are matched against the value's string form: a value 3 with a key "3"
            // returns "3(text)". A bool formats as "True" or "False", so when that lookup fails it
            // is retried as "1" or "0". If nothing matches, the raw object is returned unchanged.
            if (Parameter != null && Parameter.Any())
            {
                if (Parameter.TryGetValue($"{obj}", out var s))
                {
                    return $"{obj}({s.ToValue().ToString()})";
                }
                else if (obj is bool b)
                {
                    if (Parameter.TryGetValue($"{(b ? 1 : 0)}", out var s1))
                    {
                        return $"{(b ? 1 : 0)}({s1.ToValue().ToString()})";
                    }
                }
            }

            return obj;
        }
    }

    internal class HistoryHeaderRecordDescription
    {
        public string? TranslationResultZ { get; set; }
        public string? TranslationResultE { get; set; }

        /// <summary>
        /// Copies both translations into a value object whose ToString picks one for the current
        /// language.
        /// </summary>
        public HistoryHeaderRecordDescriptionValue ToValue() => new HistoryHeaderRecordDescriptionValue { TranslationResultZ = TranslationResultZ, TranslationResultE = TranslationResultE };
    }

    internal class HistoryHeaderRecordDescriptionValue
    {
        public string? TranslationResultZ { get; set; }
        public string? TranslationResultE { get; set; }


        /// <summary>
        /// Returns TranslationResultZ for "zh-Hans" and TranslationResultE for any other language;
        /// ReadData puts this text inside the parentheses.
        /// </summary>
        public override string ToString()
        {
            if(Application.Current.GetCurrentLang() == "zh-Hans")
            {
                return TranslationResultZ!;
            }
            else
            {
                return TranslationResultE!;
            }
        }
    }

    internal class DescriptionTracker
    {
        public Dictionary<string, ValueDescription>? D { get; set; }
    }

    /// <summary>
    /// 数据（在此处实现INotifyPropertyChanged）
    /// </summary>
    internal class HistoryHeaderRecordVm : BaseViewModel
    {
        /// <summary>
        /// Enable is assigned before the handler is attached, so the initial state raises no
        /// EnablePropertyChanged.
        /// </summary>
        public HistoryHeaderRecordVm(int id, bool enable, string nameZh, string nameEn)
        {
            Id = id;
            Enable = enable;
            NameZHCH = nameZh;
            NameEN = nameEn;
            PropertyChanged += HistoryHeaderRecordVm_PropertyChanged;
        }

        /// <summary>
        /// Cleared only inside SetEnable, to keep those assignments from being reported.
        /// </summary>
        bool fireEnableChanged = true;

        public int Id { get; }

        bool enable;
        public bool Enable { get => enable; set => SetProperty(ref enable, value); }
        public string Name
        {
            get
            {
                if (Application.Current.GetCurrentLang() == "zh-Hans")
                {
                    return NameZHCH!;
                }
                else
                {
                    return NameEN!;
                }
            }
        }
        public string? NameZHCH { get; set; }
        public string? NameEN { get; set; }

        /// <summary>
        /// Carries the record's Id and its new Enable value; raised from this object's own
        /// PropertyChanged when Enable changes.
        /// </summary>
        public event EventHandler<(int id, bool enable)>? EnablePropertyChanged;

        private void HistoryHeaderRecordVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Enable) && fireEnableChanged)
            {
                EnablePropertyChanged?.Invoke(this, (Id, Enable));
            }
        }

        /// <summary>
        /// Updates Enable for binding without raising EnablePropertyChanged, and restores the flag
        /// right after.
        /// </summary>
        internal void SetEnable(bool v)
        {
            fireEnableChanged = false;
            Enable = v;
            fireEnableChanged = true;
        }
    }
}
