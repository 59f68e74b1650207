/*
 * Maps a series index to one of six fixed colours, so that neighbouring series are drawn in
 * different colours.
 */
using OxyPlot;

namespace ValmeTor.Views.Controls.OxyplotExtensions;

public static class OxyplotHelper
{
    /// <summary>
    /// 根据序号返回色
    /// </summary>
    /// <param name="i"></param>
    /// <returns></returns>
    public static OxyColor IntToOxyColor(int i)
    {
        // The index cycles every six. For example, 7 % 6 = 1 gives Green, and 0 or 6 gives Red. A
        // negative index such as -1 gives a negative remainder, which falls to the default, Red.
        return (i % 6) switch
        {
            1 => OxyColors.Green,
            2 => OxyColors.Blue,
            3 => OxyColors.Cyan,
            4 => OxyColors.DarkGray,
            5 => OxyColors.Orange,
            _ => OxyColors.Red
        };
    }
}
