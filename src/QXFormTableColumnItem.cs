/*
 * Describes one table column: its name, header text, width and text alignment, defaulting to left.
 */
namespace CYTEVIO
{
    public class QXFormTableColumnItem
    {
        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
        public float? Width { get; set; } = 0;
        public QXFormTextAlign? TextAlign { get; set; } = QXFormTextAlign.Left;
    }
}
