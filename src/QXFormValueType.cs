/*
 * Defines enums for form layout: the element kind, the measurement unit, the stacking layer and
 * the horizontal text alignment.
 */
namespace CYTEVIO
{
    public enum QXFormItemType
    {
        None = 0,
        Text = 1,
        TableHeader = 2,
        Image = 3,
        Line = 4,
        Rect = 5,
        RoundRect = 6,
        Comment = 7,
    }

    public enum QXFormUnit
    {
        None = 0,
        Px = 1,
        Mm = 2,
    }

    /// <summary>
    /// The values are spaced apart, and Background (10) sorts below Foreground (100).
    /// </summary>
    public enum QXFormZOrder
    {
        Background = 10,
        Foreground = 100
    }
    public enum QXFormTextAlign
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }
}
