/*
 * Mutable rectangle of four edges. Width is Right minus Left and Height is Bottom minus Top, so
 * (10, 20, 110, 70) gives 100 by 50, and inverted edges give negative sizes. IsZeroRect is true
 * only when all four edges are 0, the state produced by the parameterless constructor and by
 * SetZeroRect.
 */
namespace Zaltefen
{
    public sealed class APRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public APRect(int Left, int Top, int Right, int Bottom)
        {
            this.Left = Left;
            this.Top = Top;
            this.Right = Right;
            this.Bottom = Bottom;
        }

        public APRect()
        {
            Left = 0;
            Top = 0;
            Right = 0;
            Bottom = 0;
        }

        public int Width()
        {
            return Right - Left;
        }

        public int Height()
        {
            return Bottom - Top;
        }

        public bool IsZeroRect()
        {
            return Left == 0 && Right == 0 && Top == 0 && Bottom == 0;
        }

        public void SetZeroRect()
        {
            Left = 0;
            Top = 0;
            Right = 0;
            Bottom = 0;
        }
    }
}
