/*
 * Holds a mutable RGB value as three ints and fills it from separate components, from another
 * Color, or from a BaseColor name through a fixed table.
 */
namespace Daltatix.Crypto.Utils
{
    /// <summary>
    /// As a struct, SetColor changes only the instance it is called on, so calling it on a copy,
    /// such as one returned by a property, leaves the original unchanged.
    /// </summary>
    public struct Color
    {
        /// <summary>
        /// No range is enforced; the BaseColor table writes only 0, 128, 192 or 255.
        /// </summary>
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }

        public void SetColor(int red, int green, int blue)
        {
            this.Red = red;
            this.Green = green;
            this.Blue = blue;
        }
        public void SetColor(Color color)
        {
            this.Red = color.Red;
            this.Green = color.Green;
            this.Blue = color.Blue;
        }
        public void SetColor(BaseColor baseColor)
        {
            // Full-strength colors use 255 per channel and the Dark ones 128, e.g. Cyan is 0, 255,
            // 255 and DarkCyan 0, 128, 128.
            switch (baseColor)
            {
                case BaseColor.Black:
                    this.SetColor(0, 0, 0);
                    break;
                case BaseColor.Blue:
                    this.SetColor(0, 0, 255);
                    break;
                case BaseColor.Green:
                    this.SetColor(0, 255, 0);
                    break;
                case BaseColor.Red:
                    this.SetColor(255, 0, 0);
                    break;
                case BaseColor.White:
                    this.SetColor(255, 255, 255);
                    break;
                case BaseColor.Yelow:
                    this.SetColor(255, 255, 0);
                    break;
                case BaseColor.Cyan:
                    this.SetColor(0, 255, 255);
                    break;
                case BaseColor.Magenta:
                    this.SetColor(255, 0, 255);
                    break;
                case BaseColor.DarkBlue:
                    this.SetColor(0, 0, 128);
                    break;
                case BaseColor.DarkCyan:
                    this.SetColor(0, 128, 128);
                    break;
                case BaseColor.DarkGray:
                    this.SetColor(128, 128, 128);
                    break;
                case BaseColor.DarkGreen:
                    this.SetColor(0, 128, 0);
                    break;
                case BaseColor.DarkMagenta:
                    this.SetColor(128, 0, 128);
                    break;
                case BaseColor.DarkRed:
                    this.SetColor(128, 0, 0);
                    break;
                case BaseColor.DarkYellow:
                    this.SetColor(128, 128, 0);
                    break;
                // LightGray is the only entry that uses 192.
                case BaseColor.LightGray:
                    this.SetColor(192, 192, 192);
                    break;
                // Any BaseColor value not listed, including one cast from an out-of-range integer,
                // becomes black, the same as Black.
                default:
                    this.SetColor(0, 0, 0);
                    break;
            }

        }


    }
}
