/*
 * Converts colours between 8-bit RGB and HSV, with hue in degrees and saturation and value from 0
 * to 1. RGBToHSV works from the largest and smallest channel; HSVToRGB picks one of six hue
 * sectors and truncates the results back to bytes.
 */
using System;

namespace ZalreLia.UI.Shared;

internal class ColorHelper
{
    #region struct
    public struct RGB
    {
        #region Private Variable
        private byte _r, _g, _b;
        #endregion
    
        public RGB(byte r, byte g, byte b)
        {
            _r = r; _g = g; _b = b;
        }
        #region Public Properties
        public byte R
        {
            get { return _r; }
            set { _r = value; }
        }
        public byte G
        {
            get { return _g; }
            set { _g = value; }
        }
        public byte B
        {
            get { return _b; }
            set { _b = value; }
        }
        #endregion
        
        #region Public Methods
        /// <summary>
        /// Compares channel by channel; this is an overload, not an override of object.Equals.
        /// </summary>
        public bool Equals(RGB rgb)
        {
            return rgb.R == R && rgb.G == G && rgb.B == B;
        }
        #endregion
    }

    public struct HSV
    {
        #region Private Variable
        private double _h, _s, _v;
        #endregion
    
        public HSV(double h, double s, double v)
        {
            _h = h; _s = s; _v = v;
        }
        #region Public Properties
        public double H
        {
            get { return _h; }
            set { _h = value; }
        }
        public double S
        {
            get { return _s; }
            set { _s = value; }
        }
        public double V
        {
            get { return _v; }
            set { _v = value; }
        }
        #endregion

        #region Public Methods
        public bool Equals(HSV hsv)
        {
            // Exact double comparison with no tolerance.
            return hsv.H == H && hsv.S == S && hsv.V == V;
        }
        #endregion
    }
    #endregion

    #region Public Methods
    public static HSV RGBToHSV(RGB rgb)
    {
        double min, max, delta, hue = 0, sat = 0, val;

        min = Math.Min(Math.Min(rgb.R, rgb.G), rgb.B);
        max = Math.Max(Math.Max(rgb.R, rgb.G), rgb.B);
        delta = max - min;
        // Saturation is delta/max. For RGB(0,128,255): max 255, min 0, delta 255, so S = 1.
        if (max != 0)
            sat = delta / max;
        else
        {
            // r = g = b = 0: hue, saturation and value are all 0
            sat = 0;
            return new HSV(hue, sat, max / 255);
        }
        if (sat == 0)
            hue = 0;
        else
        {
            // The strongest channel sets the base sector (0, 2 or 4) and the other two set the
            // offset, with ties going to R, then G. For RGB(0,128,255), B is max, so hue = 4 + (0
            // - 128) / 255 ≈ 3.498, and × 60 ≈ 209.9 degrees.
            if (rgb.R == max)
                // between yellow & magenta
                hue = (rgb.G - rgb.B) / delta;
            else if (rgb.G == max)
                // between cyan & yellow
                hue = 2 + (rgb.B - rgb.R) / delta;
            else if (rgb.B == max)
                // between magenta & cyan
                hue = 4 + (rgb.R - rgb.G) / delta;
            hue *= 60;
            // The hue is negative when R is max and B exceeds G. RGB(255,0,128) gives -0.502 × 60
            // ≈ -30.1, which is stored as about 329.9.
            if (hue < 0)
                hue = hue + 360;
        }
        val = max/255;
        return new HSV(hue, sat, val);
    }

    public static RGB HSVToRGB(HSV hsv)
    {
       double r = 0, g = 0, b = 0;

        // Grey: every channel equals V and hue is ignored.
        if (hsv.S == 0)
        {
            r = hsv.V;
            g = hsv.V;
            b = hsv.V;
        }
        else
        {
            // 360 is folded into sector 0; other hues become sector units, so 210 turns into 3.5.
            if (hsv.H == 360)
            {
                hsv.H = 0;
            }
            else
            {
                hsv.H = hsv.H / 60;
            }
            // i picks the sector and f the position inside it; for 210, i = 3 and f = 0.5.
            int i = (int) Math.Truncate(hsv.H);
            double f = hsv.H - i;
            
            // Each case keeps one channel at V and one at V(1 - S), and moves the third by f.
            // Sector 5, and any other i, falls into default.
            switch (i)
            {
                case 0:
                    r = hsv.V;
                    g = hsv.V * (1 - hsv.S * (1 - f));
                    b = hsv.V * (1 - hsv.S);
                    break;
                case 1:
                    r = hsv.V * (1 - hsv.S * f);
                    g = hsv.V;
                    b = hsv.V * (1 - hsv.S);
                    break;
                case 2:
                    r = hsv.V * (1 - hsv.S);
                    g = hsv.V;
                    b = hsv.V * (1 - hsv.S * (1 - f));
                    break;
                // For H 210, S 1, V 1: r = 0, g = 1 - 0.5 = 0.5, b = 1.
                case 3:
                    r = hsv.V * (1 - hsv.S);
                    g = hsv.V * (1 - hsv.S * f);
                    b = hsv.V;
                    break;
                case 4:
                    r = hsv.V * (1 - hsv.S * (1 - f));
                    g = hsv.V * (1 - hsv.S);
                    b = hsv.V;
                    break;
                default:
                    r = hsv.V;
                    g = hsv.V * (1 - hsv.S);
                    b = hsv.V * (1 - hsv.S * f);
                    break;
            }
        }

        // The casts truncate, so g = 0.5 becomes 127 rather than 128, giving RGB(0,127,255) for
        // HSV(210,1,1).
        return new RGB((byte)(r*255), (byte)(g*255), (byte)(b*255));
    }
    #endregion
}
