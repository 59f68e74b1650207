/*
 * Defines point types that extend CollectionPoint and CollectionPoint2 with extra columns, each
 * tagged by CollectionPointColumn with its Chinese column title. GeneralCollectionPoint holds its
 * action settings as arrays, while ActionCollectionPoint holds one action as single values. The
 * payload, battery and grid types add their own mode or flag columns. Properties marked BsonIgnore
 * are worked out on each read from the current application language and are not stored by LiteDB.
 */
using CoreLib.Wpf;
using System.Windows;

namespace ValmeTor.Models
{
    internal class GeneralCollectionPoint : CollectionPoint2
    {
        /// <summary>
        /// Returns ActionNameZHCH for the "zh-Hans" language and ActionNameEN for any other.
        /// </summary>
        [LiteDB.BsonIgnore]
        public string[] ActionName
        {
            get
            {
                if (Application.Current.GetCurrentLang() == "zh-Hans") return ActionNameZHCH!;
                else
                    return ActionNameEN!;
            }
        }

        /// <summary>
        /// Makes the same language choice as ActionName, over the remark arrays, which start as
        /// null until set.
        /// </summary>
        [LiteDB.BsonIgnore]
        public string[] ActionRemark
        {
            get
            {
                if (Application.Current.GetCurrentLang() == "zh-Hans") return ActionRemarkZHCN!;
                else
                    return ActionRemarkEN!;
            }
        }

        [CollectionPointColumn("动作名称（中）")]
        public string[]? ActionNameZHCH { get; set; }

        [CollectionPointColumn("动作名称（英）")]
        public string[]? ActionNameEN { get; set; }

        [CollectionPointColumn("是否显示")]
        public bool[]? ActionDisplay { get; set; }

        [CollectionPointColumn("上位机首页显示（动作）")]
        public bool[]? ActionHomeDisplay { get; set; }

        [CollectionPointColumn("动作名称图标")]
        public string[]? ActionBitmap { get; set; }

        [CollectionPointColumn("动作指令")]
        public double[]? ActionValue { get; set; }

        [CollectionPointColumn("按钮状态判断")]
        public bool[]? IsMatch { get; set; }

        [CollectionPointColumn("动作备注（中）")]
        public string[]? ActionRemarkZHCN { get; set; } = null;

        [CollectionPointColumn("动作备注（英）")]
        public string[]? ActionRemarkEN { get; set; } = null;

        [CollectionPointColumn("动作名称排序")]
        public double[]? ActionOrder { get; set; }
    }

    internal class PlayloadCollectionPoint : CollectionPoint2
    {
        /// <summary>
        /// Both columns are nullable, so a payload point can leave its mode and whole-write flag
        /// unset.
        /// </summary>
        [CollectionPointColumn("具体负载模式")]
        public double? PlayMode { get; set; }

        [CollectionPointColumn("是否整体下发")]
        public bool? WriteAsOne { get; set; }
    }

    internal class ActionCollectionPoint : CollectionPoint
    {
        /// <summary>
        /// Falls back to "默认" or "Default" when the chosen name is null, matching the defaults that
        /// the two stored group-name properties start with.
        /// </summary>
        [LiteDB.BsonIgnore]
        public string ActionGroupName
        {
            get
            {
                if (Application.Current.GetCurrentLang() == "zh-Hans")
                    return ActionGroupNameZHCH ?? "默认";
                else
                    return ActionGroupNameEN ?? "Default";
            }
        }

        [LiteDB.BsonIgnore]
        public string ActionName
        {
            get
            {
                // Read on every access, so a language switch takes effect without reloading the
                // point.
                if (Application.Current.GetCurrentLang() == "zh-Hans") return ActionNameZHCH!;
                else
                    return ActionNameEN!;
            }
        }

        [CollectionPointColumn("动作名称（中）")]
        public string ActionNameZHCH { get; set; } = default!;

        [CollectionPointColumn("动作名称（英）")]
        public string ActionNameEN { get; set; } = default!;

        [CollectionPointColumn("显示")]
        public bool ActionDisplay { get; set; }

        [CollectionPointColumn("动作名称图标")]
        public string ActionBitmap { get; set; } = default!;

        [CollectionPointColumn("动作指令")]
        public double ActionValue { get; set; }

        [CollectionPointColumn("按钮状态判断")]
        public bool IsMatch { get; set; }

        [CollectionPointColumn("动作名称排序")]
        public double ActionOrder { get; set; }

        /// <summary>
        /// These defaults match the fallbacks in ActionGroupName, so a point with no title column
        /// shows the same default title in either language.
        /// </summary>
        [CollectionPointColumn("动作标题（中）")]
        public string ActionGroupNameZHCH { get; set; } = "默认";

        [CollectionPointColumn("动作标题（英）")]
        public string ActionGroupNameEN { get; set; } = "Default";
    }

    internal class BatteryCollectionPoint : CollectionPoint2
    {
        [CollectionPointColumn("电池逻辑选择模式")]
        public BatteryMode BatteryMode { get; set; }
    }

    internal class GridCollectionPoint : CollectionPoint2
    {
        [CollectionPointColumn("是否主变量")]
        public bool IsMain { get; set; }

        /// <summary>
        /// Nullable, so a grid point may come with no enum list.
        /// </summary>
        [CollectionPointColumn("对应枚举")]
        public int[]? GridEnums { get; set; }
    }
}
