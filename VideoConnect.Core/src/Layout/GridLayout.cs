/*
 * Columns grow to the smallest square that holds count, and rows take the rest: 5 gives 3 columns
 * and 2 rows.
 */
namespace VideoConnect.Core.Layout
{
    public static class GridLayout
    {
        public static (int cols, int rows) For(int count)
        {
            if (count <= 0) return (0, 0);
            var cols = 1;
            while (cols * cols < count) cols++;
            var rows = (count + cols - 1) / cols; // ceiling division
            return (cols, rows);
        }

    }
}
