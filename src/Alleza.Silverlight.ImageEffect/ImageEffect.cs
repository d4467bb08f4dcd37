/*
 * Applies pixel effects to a Silverlight WriteableBitmap, either over a rectangular region or over
 * the whole image. The constructor or SetSource sets the source bitmap and its size. SetKey, then
 * SetChoose, set the bitmap that most effects read through GetPixel, the region's size, and the
 * region's top-left offset in the source. Each effect loops over the region, reads neighbours with
 * coordinates clamped to the region, and writes through SetPixel into the source at that offset;
 * Blur and Twirl first copy the source into tempBitmap and read from it, while FocalBW reads the
 * source directly. GetSource invalidates the source so the changes show, then returns it.
 */
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System;
using System.Windows;

namespace Alleza.Silverlight.ImageEffect
{
    public class ImageEffects
    {
        /// <summary>
        /// X1,Y1 hold the region's top-left offset inside the source; nwidth,nheight hold the
        /// region size that every effect loop and GetPixel clamp use; _iKey is read only by
        /// SetChoose.
        /// </summary>
        private int X1, Y1,  nwidth, nheight,_iKey;
        /// <summary>
        /// chooseBitmap is what GetPixel reads, sourceBitmap is what SetPixel writes, and
        /// tempBitmap is a snapshot of the source made by CopyPixel for Blur and Twirl.
        /// </summary>
        private WriteableBitmap chooseBitmap, sourceBitmap,tempBitmap;
        /// <summary>
        /// Full size of sourceBitmap, used as the row stride whenever the source or tempBitmap is
        /// indexed.
        /// </summary>
        private int width, height;
        /// <summary>
        /// The index of each label is the Direction value Emboss accepts, from 0 for North to 7 for
        /// North-West.
        /// </summary>
        public static string[] GetEmboss()
        {
            string[] sDirs ={"North","North-East",
                               "East","South-East",
                               "South","South-West",
                               "West","North-West"};
            return sDirs;
        }

        /// <summary>
        /// Index 0 ("normal") matches Mosaic's nType 0, which fills each block with its centre
        /// pixel; any other nType gives the weighted average.
        /// </summary>
        public static string[] GetMosaic()
        {
            string[] sTypes ={"normal",
                              "soft"};
            return sTypes;
        }
        
        /// <summary>
        /// Index 0 matches Noise's nType 0, which adds one offset to all three channels; any other
        /// value adds an independent offset per channel.
        /// </summary>
        public static string[] GetNoise()
        {
            string[] sTypes ={"grayscale noise",
                              "color noise"};
            return sTypes;
        }

        public ImageEffects(WriteableBitmap bitmapsource)
        {
            sourceBitmap=bitmapsource;
            width = bitmapsource.PixelWidth;
            height = bitmapsource.PixelHeight;
        }
        /// <summary>
        /// Must be called before SetChoose, because SetChoose reads _iKey while it sets the region
        /// size.
        /// </summary>
        public void SetKey(int iKey)
        {
            _iKey = iKey;
        }
        /// <summary>
        /// Sets the read bitmap and the region offset (x,y) in the source. The region size comes
        /// from bitmapChoose unless _iKey is something other than 7755, in which case it is forced
        /// to 32 by 24. Call it before any region effect, since GetPixel, SetPixel and the loops
        /// all depend on these fields.
        /// </summary>
        public void SetChoose(WriteableBitmap bitmapChoose,int x,int y)
        {
            chooseBitmap = bitmapChoose;
            nwidth = bitmapChoose.PixelWidth;
            nheight = bitmapChoose.PixelHeight;
            if (_iKey != 7755)
            {
                nwidth = 32;
                nheight = 24;
            }
            X1 = x;
            Y1 = y;
        }
        /// <summary>
        /// Invalidate makes the WriteableBitmap redraw with the Pixels that the effects changed.
        /// </summary>
        public WriteableBitmap GetSource()
        {
            sourceBitmap.Invalidate();
            return sourceBitmap;
        }
        public void SetSource(WriteableBitmap bitmap)
        {
            sourceBitmap = bitmap;
            width = bitmap.PixelWidth;
            height = bitmap.PixelHeight;
        }
        /// <summary>
        /// Clamps (i,j) to the region rectangle, so reads past an edge repeat the edge pixel, then
        /// reads chooseBitmap with nwidth as stride. For example, GetPixel(-3, nheight+2) reads (0,
        /// nheight-1).
        /// </summary>
        int GetPixel(int i, int j)
        {
            int x, y;
            if (i >= 0 && i < nwidth)
                x = i;
            else if (i >= nwidth)
                x = nwidth - 1;
            else
                x = 0;
            if (j >= 0 && j < nheight)
                y = j;
            else if (j >= nheight)
                y = nheight - 1;
            else
                y = 0;
            // Index is row-major: row y times the region width, plus column x.
            int color = chooseBitmap.Pixels[y * nwidth + x];
            return color;
        }
        /// <summary>
        /// Same clamping as GetPixel, but it uses the full source size and reads sourceBitmap
        /// directly.
        /// </summary>
        public int GetPixel1(int i, int j)
        {
            int x, y;
            if (i >= 0 && i < width)
                x = i;
            else if (i >= width)
                x = width - 1;
            else
                x = 0;
            if (j >= 0 && j < height)
                y = j;
            else if (j >= height)
                y = height - 1;
            else
                y = 0;
            int color = sourceBitmap.Pixels[y * width + x];
            return color;
        }
        /// <summary>
        /// Clamps to the region like GetPixel, then reads tempBitmap at the region's offset with
        /// the full source width as stride. tempBitmap must have been filled by CopyPixel first, as
        /// Blur and Twirl do.
        /// </summary>
        public int GetPixel2(int i, int j)
        {
            int x, y;
            if (i >= 0 && i < nwidth)
                x = i;
            else if (i >= nwidth)
                x = nwidth - 1;
            else
                x = 0;
            if (j >= 0 && j < nheight)
                y = j;
            else if (j >= nheight)
                y = nheight - 1;
            else
                y = 0;
            int color = tempBitmap.Pixels[(y + Y1) * width + (x + X1)];
            return color;
        }
        /// <summary>
        /// Writes to the source at the region offset without clamping, so (i,j) must lie inside the
        /// source once X1,Y1 are added.
        /// </summary>
        void SetPixel(int i, int j, int color)
        {
            sourceBitmap.Pixels[(j + Y1) * width + i + X1] = color;
        }
        /// <summary>
        /// Replaces bitto with a new bitmap of the same size and copies every pixel into it. Later
        /// writes to the source therefore leave the copy unchanged.
        /// </summary>
        void CopyPixel(WriteableBitmap bitsource,ref WriteableBitmap bitto)
        {
            int height = bitsource.PixelHeight, width = bitsource.PixelWidth;
            bitto = new WriteableBitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitto.Pixels[y * width + x] = bitsource.Pixels[y * width + x];
        }
        /// <summary>
        /// Convolution at (x,y). Each non-zero coefficient multiplies the clamped neighbour's
        /// channels, and the sum is divided by the total weight, unless that total is zero. The
        /// result is clamped to 0..255 and returned fully opaque. Matrix row i offsets x and column
        /// j offsets y, which gives the same result for the symmetric matrices used here.
        /// </summary>
        int GetColor(int x, int y, int[] Matrix, int nSize)
        {
            int blue, green, red, rgb;
            int size = 0;
            red = green = blue = 0;
            int coef;
            int off;
            // off centres the kernel: for nSize 3 it is 1, so the offsets run from -1 to +1.
            off = (nSize - 1) / 2;
            for (int i = 0; i < nSize; i++)
            {
                for (int j = 0; j < nSize; j++)
                {
                    coef = Matrix[i * nSize + j];
                    if (coef == 0)
                        continue;
                    // size collects the kernel's weight sum; negative kernels give a negative
                    // divisor, which flips the sign back.
                    size += coef;
                    rgb = GetPixel(x + i - off, y + j - off);
                    int b = rgb & 0xff; rgb >>= 8;
                    int g = rgb & 0xff; rgb >>= 8;
                    int r = rgb & 0xff; rgb >>= 8;
                    red += coef * r;
                    green += coef * g;
                    blue += coef * b;
                }
            }
            if (size != 0)
            {
                blue /= size;
                green /= size;
                red /= size;
            }
            if (blue < 0) blue = 0;
            if (blue > 255) blue = 255;
            if (green < 0) green = 0;
            if (green > 255) green = 255;
            if (red < 0) red = 0;
            if (red > 255) red = 255;
            // Alpha is forced to 0xFF whatever the source alpha was.
            rgb = blue | (green << 8) | (red << 16) | unchecked((int)0xFF000000);
            return rgb;
        }
        /// <summary>
        /// Looks at the (2*nSize+1) square around (x,y), finds each channel's max minus min, and
        /// returns the smallest of the three ranges. SharpenEdge uses this value as its edge test.
        /// </summary>
        int GetDelta(int x, int y, int nSize)
        {
            int i, j, d;
            int rmin = 0xff, rmax = 0, gmin = 0xff, gmax = 0, bmin = 0xff, bmax = 0;
            for (i = x - nSize; i <= x + nSize; i++)
            {
                for (j = y - nSize; j <= y + nSize; j++)
                {
                    int r, g, b;
                    int c = GetPixel(i, j);
                    b = c & 0xff; c >>= 8;
                    g = c & 0xff; c >>= 8;
                    r = c & 0xff; c >>= 8;
                    if (r < rmin)
                        rmin = r;
                    if (r > rmax)
                        rmax = r;
                    if (g < gmin)
                        gmin = g;
                    if (g > gmax)
                        gmax = g;
                    if (b < bmin)
                        bmin = b;
                    if (b > bmax)
                        bmax = b;
                }
            }
            d = Math.Min(rmax - rmin, gmax - gmin);
            d = Math.Min(bmax - bmin, d);
            return d;
        }
        /// <summary>
        /// Sorts the first nSize entries into ascending order. Each pass swaps the first adjacent
        /// pair it finds out of order and then starts over; the loop ends when a full pass finds no
        /// such pair.
        /// </summary>
        void Sort(ref int[] p, int nSize)
        {
            bool flag;
            do
            {
                flag = true;
                for (int i = 0; i < nSize - 1; i++)
                {
                    if (p[i] > p[i + 1])
                    {
                        int tmp = p[i];
                        p[i] = p[i + 1];
                        p[i + 1] = tmp;
                        flag = false;
                        break;
                    }
                }
            } while (!flag);
        }
        /// <summary>
        /// Copies at most size values, and never more than r.Length, so a size larger than the
        /// destination stops at its length.
        /// </summary>
        void memcpy(int[] rt, ref int[] r, int size)
        {
            for (int i = 0; i < size && i < r.Length; i++)
                r[i] = rt[i];
        }
        
        /// <summary>
        /// Selective smoothing over a (2*nVal+1) square. Each channel keeps its own value unless it
        /// deviates from the window mean by more than 1.5 times the window's mean absolute
        /// deviation; in that case it is replaced by the mean. nVal of 0 or less does nothing.
        /// </summary>
        public void AntiNoise(int nVal)
        {
            if (nVal <= 0)
                return;
            int color;
            int r, g, b, i, j;
            // Number of pixels in the window, e.g. 9 when nVal is 1.
            double size = (2 * nVal + 1) * (2 * nVal + 1);
            double aver_r, aver_y, aver_b;
            int[] rt = new int[(2 * nVal + 1) * (2 * nVal + 1)];
            int[] yt = new int[(2 * nVal + 1) * (2 * nVal + 1)];
            int[] bt = new int[(2 * nVal + 1) * (2 * nVal + 1)];
            int m;
            for (int x = 0; x < nwidth; x++)
            {
                for (int y1 = 0; y1 < nheight; y1++)
                {
                    aver_r = aver_y = aver_b = 0;
                    for (j = 1; j <= 2 * nVal + 1; j++)
                        for (i = 1; i <= 2 * nVal + 1; i++)
                        {
                            color = GetPixel(x - nVal + j - 1, y1 - nVal + i - 1);
                            int blue = color & 0xff; color >>= 8;
                            int green = color & 0xff; color >>= 8;
                            int red = color & 0xff; color >>= 8;
                            aver_r += red;
                            aver_y += green;
                            aver_b += blue;
                        }
                    aver_b /= size;
                    aver_y /= size;
                    aver_r /= size;
                    // size1..size3 are each channel's sum of absolute deviations from the mean,
                    // the denominators of the test below.
                    int size1 = 0, size2 = 0, size3 = 0;
                    for (j = 1; j <= 2 * nVal + 1; j++)
                    {
                        for (i = 1; i <= 2 * nVal + 1; i++)
                        {
                            color = GetPixel(x - nVal + j - 1, y1 - nVal + i - 1);
                            m = (j - 1) * (2 * nVal + 1) + i - 1;
                            int blue = color & 0xff; color >>= 8;
                            int green = color & 0xff; color >>= 8;
                            int red = color & 0xff; color >>= 8;
                            rt[m] = (int)(red - aver_r);
                            if (rt[m] < 0) rt[m] = -rt[m];

                            yt[m] = (int)(green - aver_y);
                            if (yt[m] < 0) yt[m] = -yt[m];

                            bt[m] = (int)(blue - aver_b);
                            if (bt[m] < 0) bt[m] = -bt[m];
                            size1 += rt[m];
                            size2 += yt[m];
                            size3 += bt[m];
                        }
                    }
                    //filter
                    color = GetPixel(x, y1);
                    int blue0 = color & 0xff; color >>= 8;
                    int green0 = color & 0xff; color >>= 8;
                    int red0 = color & 0xff; color >>= 8;

                    double red_caise = (int)(red0 - aver_r);
                    if (red_caise < 0) red_caise = -red_caise;
                    double green_caise = (int)(green0 - aver_y);
                    if (green_caise < 0) green_caise = -green_caise;
                    double blue_caise = (int)(blue0 - aver_b);
                    if (blue_caise < 0) blue_caise = -blue_caise;
                    // If the whole window is flat, both terms are 0 and 0/0 gives NaN; NaN fails
                    // the comparison, so the original channel is kept.
                    double red_xishu = red_caise / size1;
                    double green_xishu = green_caise / size2;
                    double blue_xishu = blue_caise / size3;
                    // Comparing deviation/sum against 1.5/size is the same as comparing deviation
                    // against 1.5 times the mean deviation. With nVal 1, a mean deviation of 4 and
                    // a centre deviation of 7, 7 > 6 and the mean replaces the centre.
                    if (red_xishu > 1.5 / size)
                        r = (int)aver_r;
                    else
                        r = red0;
                    if (green_xishu > 1.5 / size)
                        g = (int)aver_y;
                    else
                        g = green0;
                    if (blue_xishu > 1.5 / size)
                        b = (int)aver_b;
                    else
                        b = blue0;
                    // After the three shifts, color holds the alpha byte, which is put back
                    // unchanged.
                    m = color;
                    color = b | (g << 8) | (r << 16) | (m << 24);
                    SetPixel(x, y1, color);
                }
            }
        }
        /// <summary>
        /// Box blur over a (2*nVal+1) square, reading the tempBitmap snapshot so that pixels
        /// already blurred are never read back. Each column keeps running channel sums: at y1 0 it
        /// sums the whole window, and at each later row it adds the new bottom row and subtracts
        /// the row that just left the top.
        /// </summary>
        public void Blur(int nVal)
        {
            if (nVal <= 0)
                return;
            int color = 0;
            CopyPixel(sourceBitmap, ref tempBitmap);
            int r = 0, y = 0, b = 0;
            int i, j;
            int size = (2 * nVal + 1) * (2 * nVal + 1);
            for (int x = 0; x < nwidth; x++)
            {
                for (int y1 = 0; y1 < nheight; y1++)
                {
                    if (y1 == 0)
                    {
                        b = y = r = 0;
                        for (j = -nVal; j <= nVal; j++)
                        {
                            for (i = x - nVal; i <= x + nVal; i++)
                            {
                                color = GetPixel2(i, j);
                                int blue = color & 0xff; color >>= 8;
                                int green = color & 0xff; color >>= 8;
                                int red = color & 0xff; color >>= 8;
                                r += red;
                                y += green;
                                b += blue;
                            }
                        }
                        int m = color;
                        color = b / size | (y / size << 8) | (r / size << 16) | (m << 24);
                    }
                    else
                    {
                        for (i = x - nVal; i <= x + nVal; i++)
                        {
                            // With nVal 1, moving to y1 1 adds row 2 and subtracts row -1.
                            // Clamping turns row -1 into row 0, which the first window also
                            // counted for row -1, so the sums stay consistent.
                            color = GetPixel2(i, y1 + nVal);
                            int blue = color & 0xff; color >>= 8;
                            int green = color & 0xff; color >>= 8;
                            int red = color & 0xff; color >>= 8;
                            r += red;
                            y += green;
                            b += blue;
                            color = GetPixel2(i, y1 - nVal - 1);
                            blue = color & 0xff; color >>= 8;
                            green = color & 0xff; color >>= 8;
                            red = color & 0xff; color >>= 8;
                            r -= red;
                            y -= green;
                            b -= blue;
                        }
                        // Alpha comes from the last pixel read in this step.
                        int m = color;
                        color = b / size | (y / size << 8) | (r / size << 16) | (m << 24);
                    }
                    SetPixel(x, y1, color);
                }
            }
        }

        /// <summary>
        /// Moves each region pixel by a random offset from -nVal to +nVal on each axis, reading the
        /// clamped neighbour there. Non-positive nVal does nothing.
        /// </summary>
        public void Diffuse(int nVal)
        {
            if (nVal <= 0)
                return;
            // Next(0,32767) is at most 32766, so the offset tops out at 2*nVal. For nVal 2, factor
            // is 5/32767, so nx runs from 0 to 4 and the shift from -2 to 2.
            double factor = (2 * nVal + 1) / 32767.0;
            int nx, ny, color;
            Random rd = new Random();
            for (int x = 0; x < nwidth; x++)
            {
                for (int y = 0; y < nheight; y++)
                {
                    nx = (int)(rd.Next(0, 32767) * factor);
                    ny = (int)(rd.Next(0, 32767) * factor);
                    color = GetPixel(x - nVal + nx, y - nVal + ny);
                    SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Compares each pixel with the neighbour nVal steps along Direction, which is indexed as
        /// in GetEmboss. Any value outside 0..6 acts as North-West.
        /// </summary>
        public void Emboss(int nVal,int Direction)
        {
            int color, r, g, b, bll = 0, gll = 0, rll = 0;
            int dirx, diry;
            if (Direction == 0)
            {
                dirx = 0; 
                diry = -nVal;
            }
            else if (Direction == 1)
            {
                dirx = nVal; 
                diry = -nVal;
            }
            else if (Direction == 2)
            {
                dirx = nVal; 
                diry = 0;
            }
            else if (Direction == 3)
            {
                dirx = nVal; 
                diry = +nVal;
            }
            else if (Direction == 4)
            {
                dirx = 0; 
                diry = +nVal;
            }
            else if (Direction == 5)
            {
                dirx = -nVal; 
                diry = +nVal;
            }
            else if (Direction == 6)
            {
                dirx = -nVal; 
                diry = 0;
            }
            else
            {
                dirx = -nVal; 
                diry = -nVal;
            }
            for (int x = 0; x < nwidth; x++)
            {
                for (int y = 0; y < nheight; y++)
                {
                    color = GetPixel(x, y);
                    int color1 = GetPixel(x + dirx, y + diry);
                    bll = color & 0xff; color >>= 8;
                    gll = color & 0xff; color >>= 8;
                    rll = color & 0xff; color >>= 8;
                    int b1 = color1 & 0xff; color1 >>= 8;
                    int g1 = color1 & 0xff; color1 >>= 8;
                    int r1 = color1 & 0xff; color1 >>= 8;
                    // Equal pixels give 127 (mid-grey). A pixel of 200 next to a neighbour of 100
                    // gives (255-100+200)/2 = 177.
                    r = (255 - r1 + rll) / 2;
                    g = (255 - g1 + gll) / 2;
                    b = (255 - b1 + bll) / 2;
                    int m = color;
                    color = b | (g << 8) | (r << 16) | (m << 24);
                    SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Greys the whole source outside a circle centred on the region. Pixels closer than R1
        /// (half the region width) are left as they are. Pixels from R1 up to (R1+R2)/2 blend
        /// toward grey by (distance-R1)/R2. Pixels farther out become fully grey.
        /// </summary>
        public void FocalBW()
        {
            // For a 32x24 region, R1 is 16 and R2 is 12, so the blend ring (16 ≤ i < 14) is empty
            // and everything from distance 16 outward turns fully grey.
            int R1 = nwidth / 2;
            int R2 = nheight / 2;
            int X0 = X1 + nwidth / 2;
            int Y0 = Y1 + nheight / 2;
            double factor;
            int r, g, b;
            int color, grey;
            int i;
            double R2_1 = R2 == 0 ? 0 : 1.0 / R2;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    i = (int)Math.Sqrt((X0 - x) * (X0 - x) + (Y0 - y) * (Y0 - y));
                    if (i < R1) continue;
                    color = sourceBitmap.Pixels[y * width + x];
                    b = color & 0xff; color >>= 8;
                    g = color & 0xff; color >>= 8;
                    r = color & 0xff; color >>= 8;
                    int m = color;
                    // Luminance weights that add up to 1, so a neutral grey keeps its level.
                    grey = (int)(0.2125 * r + 0.7154 * g + 0.0721 * b);
                    if (i >= R1 && i < (R1 + R2) / 2)
                    {
                        factor = R2_1 * (i - R1);
                        r = (int)((grey - r) * factor + r);
                        g = (int)((grey - g) * factor + g);
                        b = (int)((grey - b) * factor + b);
                        color = b | (g << 8) | (r << 16) | (m << 24);
                    }
                    else
                        color = grey | (grey << 8) | (grey << 16) | (m << 24);
                    // Subtracting X1,Y1 cancels SetPixel's offset, so the result lands at (x,y) in
                    // the source.
                    SetPixel(x - X1, y - Y1, color);
                }
            }
        }

        /// <summary>
        /// Threshold: a pixel whose channel average is above nLevel becomes color1, otherwise
        /// color2, with both colours written as given, alpha included. For example, with nLevel
        /// 128, the pixel (200,100,90) averages 130 and takes color1.
        /// </summary>
        public void Monochrome(int nLevel, int color1, int color2)
        {
            int r, g, b, color;
            for (int x = 0; x < nwidth; x++)
                for (int y = 0; y < nheight; y++)
                {
                    color = GetPixel(x, y);
                    int blue = color & 0xff; color >>= 8;
                    int green = color & 0xff; color >>= 8;
                    int red = color & 0xff; color >>= 8;
                    if ((red + green + blue) / 3 > nLevel)
                        SetPixel(x, y, color1);
                    else
                        SetPixel(x, y, color2);
                }
        }
        /// <summary>
        /// Fills square blocks of side 2*nVal+1 centred on every size-th pixel with one colour.
        /// nType 0 uses the centre pixel; any other value uses GetColor with an all-ones kernel
        /// whose centre weight is 2. With nVal 1, blocks are centred at 0,3,6… and the averaging
        /// weight is 10.
        /// </summary>
        public void Mosaic(int nType, int nVal)
        {
            if (nVal > width || nVal > height)
            {
                MessageBox.Show("ERROR");
                return;
            }
            int color;
            int size = 2 * nVal + 1;
            int [] Matrix = new int [size * size];
            for(int i =0;i<size;i++)
                for (int j = 0; j < size; j++)
                { 
                    Matrix[i * size + j] = 1;
                }
            Matrix[((size - 1) / 2) * size + (size - 1) / 2] = 2;
            // The loop keeps going while a block's left or top edge starts inside the region; the
            // inner fills clip the block to 0..nwidth-1 and 0..nheight-1.
            for (int x = 0; x - nVal < nwidth; x += size)
                for (int y = 0; y - nVal < nheight; y += size)
                {
                    if (nType == 0)
                    {
                        color = GetPixel(x, y);
                    }
                    else
                    {
                        color = GetColor(x, y, Matrix, size);
                    }
                    for (int i = Math.Max(x - nVal, 0); i <= x + nVal && i < nwidth; i++)
                        for (int j = Math.Max(y - nVal, 0); j <= y + nVal && j < nheight; j++)
                            SetPixel(i, j, color);
                }
        }
        /// <summary>
        /// Adds random offsets up to about nVal to each channel, each positive or negative with
        /// roughly equal odds, then clamps to 0..255. Alpha is forced to opaque.
        /// </summary>
        public void Noise(int nType, int nVal)
        {
            int color;
            int r, g, b;
            int rr, gg, bb;
            double factor = nVal / 32767.0;
            int c = 16383; int m = unchecked((int)0xff000000); Random rd = new Random();
            for (int x = 0; x < nwidth; x++)
                for (int y = 0; y < nheight; y++)
                {
                    color = GetPixel(x, y);
                    r = (color & 0xff0000) >> 16;
                    g = (color & 0x00ff00) >> 8;
                    b = (color & 0x0000ff);
                    if (nType == 0)
                    {
                        rr = (int)(rd.Next(0, 32767) * factor);
                        // Next returns 0..32766, so a value above 16383 flips the sign about half
                        // the time.
                        if (rd.Next(0, 32767) > c)
                            rr = -rr;
                        r = r + rr; g = g + rr; b = b + rr;
                    }
                    else
                    {
                        rr = (int)(rd.Next(0, 32767) * factor);
                        if (rd.Next(0, 32767) > c) rr = -rr;
                        gg = (int)(rd.Next(0, 32767) * factor);
                        if (rd.Next(0, 32767) > c) gg = -gg;
                        bb = (int)(rd.Next(0, 32767) * factor);
                        if (rd.Next(0, 32767) > c) bb = -bb;

                        r = r + rr;
                        g = g + gg;
                        b = b + bb;
                    }
                    if (r < 0) r = 0;
                    if (r > 255) r = 255;
                    if (g < 0) g = 0;
                    if (g > 255) g = 255;
                    if (b < 0) b = 0;
                    if (b > 255) b = 255;

                    color = b | (g << 8) | (r << 16) | m;
                    SetPixel(x, y, color);
                }
        }
        /// <summary>
        /// This kernel's weights sum to -4, so GetColor returns 2×centre minus the average of the
        /// four diagonal neighbours. For example, a centre of 100 with diagonals of 80 gives 120.
        /// Reads come from chooseBitmap, so writes into the source during the pass do not feed
        /// back, provided the two bitmaps are different objects.
        /// </summary>
        public void Sharpen()
        {
            int[] Matrix = new int[]{1,0,1,
                                    0,-8,0,
                                    1,0,1};
            for (int x = 0; x < nwidth; x++)
                for (int y = 0; y < nheight; y++)
                {
                    int color = GetColor(x, y, Matrix, 3);
                    SetPixel(x, y, color);
                }
        }
        /// <summary>
        /// Applies the same kernel as Sharpen, but only where GetDelta on the 3x3 neighbourhood is
        /// at least Level, so pixels in flat areas are left unchanged.
        /// </summary>
        public void SharpenEdge(int Level)
        {
            int[] Matrix ={ 1,0,1,
                            0,-8,0,
                            1,0,1};
            for (int x = 0; x < nwidth; x++)
                for (int y = 0; y < nheight; y++)
                {
                    if (GetDelta(x, y, 1) >= Level)
                    {
                        int color = GetColor(x, y, Matrix, 3);
                        SetPixel(x, y, color);
                    }
                }
        }
        
        /// <summary>
        /// Rotates each region pixel about the region centre by an angle that grows linearly with
        /// its distance. Source pixels are taken from the tempBitmap snapshot, and targets that
        /// fall outside the region become -1, which is 0xFFFFFFFF (opaque white).
        /// </summary>
        public void Twirl(int nVal)
        {
            CopyPixel(sourceBitmap, ref tempBitmap);
            int color;
            int centx = nwidth / 2;
            int centy = nheight / 2;
            // r is the half-diagonal, so factor reaches nVal at the region's corners.
            double r = Math.Sqrt(centx * centx + centy * centy);
            double fRadiusThreshold = nVal / r;
            double factor, x0, y0, cosv, sinv, angle;
            int newx, newy, i, j;
            // alpha scales factor into the radian angle passed to Math.Cos and Math.Sin.
            double alpha = 0.017453292519943295;
            for (i = 0; i < nwidth; i++)
            {
                for (j = 0; j < nheight; j++)
                {
                    x0 = i - centx;
                    y0 = j - centy;
                    factor = Math.Sqrt(x0 * x0 + y0 * y0) * fRadiusThreshold;
                    angle = alpha * factor;
                    cosv = Math.Cos(angle); sinv = Math.Sin(angle);
                    newx = (int)(cosv * x0 - sinv * y0 + centx);
                    newy = (int)(sinv * x0 + cosv * y0 + centy);
                    if (newx >= 0 && newx < nwidth && newy >= 0 && newy < nheight)
                        color = GetPixel2(newx, newy);
                    else
                        color = -1;
                    SetPixel(i, j, color);
                }
            }
        }
        
        /// <summary>
        /// Median filter over a (2*nVal+1) square. Each channel is sorted on its own and its middle
        /// value is taken; with nVal 1 that is index 4 of 9 values.
        /// </summary>
        public void Median(int nVal)
        {
            int color = 0;
            int size = 2 * nVal + 1;
            int size2 = size * size;
            int mid = size2 / 2;
            int y = 0;
            int newx, newy, x, i;
            int[] crt = new int[size2];
            int[] cgt = new int[size2];
            int[] cbt = new int[size2];
            int[] r = new int[size2];
            int[] g = new int[size2];
            int[] b = new int[size2];
            int cnt = size2 * 4;
            for (int j = 0; j < nwidth; j++)
                for (int k = 0; k < nheight; k++)
                {
                    //by row
                    if (k == 0)
                    {
                        for (newy = -nVal, x = 0; newy <= nVal; newy++, x++)
                        {
                            for (newx = j - nVal, i = 0; newx <= j + nVal; newx++, i++)
                            {
                                color = GetPixel(newx, newy);
                                int blue = color & 0xff; color >>= 8;
                                int green = color & 0xff; color >>= 8;
                                int red = color & 0xff; color >>= 8;
                                crt[x * size + i] = red;
                                cgt[x * size + i] = green;
                                cbt[x * size + i] = blue;
                            }
                        }
                        y = 0;
                    }
                    else
                    {
                        for (newx = j - nVal, i = 0, newy = k + nVal; newx <= j + nVal; newx++, i++)
                        {
                            color = GetPixel(newx, newy);
                            int blue = color & 0xff; color >>= 8;
                            int green = color & 0xff; color >>= 8;
                            int red = color & 0xff; color >>= 8;
                            crt[y * size + i] = red;
                            cgt[y * size + i] = green;
                            cbt[y * size + i] = blue;
                        }
                        y = (y + 1) % size;
                    }
                    // The windows are copied before sorting so the ring buffer keeps its row order
                    // for the next step.
                    memcpy(crt, ref r, cnt);
                    memcpy(cgt, ref g, cnt);
                    memcpy(cbt, ref b, cnt);
                    Sort(ref r, size2);
                    Sort(ref g, size2);
                    Sort(ref b, size2);
                    // Alpha comes from the last pixel read this step.
                    int m = color;
                    color = b[mid] | (g[mid] << 8) | (r[mid] << 16) | (m << 24);
                    SetPixel(j, k, color);
                }
        }
        
        /// <summary>
        /// Adds signed offsets to each channel, then clamps to 0..255. For example, +30 on 240
        /// gives 255.
        /// </summary>
        public void Brightness(int r, int g, int b)
        {
            int color;
            int rr, gg, bb;
            for (int x = 0; x < nwidth; x++)
                for (int y = 0; y < nheight; y++)
                {
                    color = GetPixel(x, y);
                    bb = color & 0xff; color >>= 8;
                    gg = color & 0xff; color >>= 8;
                    rr = color & 0xff; color >>= 8;
                    int m = color;
                    rr = rr + r;
                    gg = gg + g;
                    bb = bb + b;
                    if (rr < 0) rr = 0;
                    if (rr > 255) rr = 255;
                    if (gg < 0) gg = 0;
                    if (gg > 255) gg = 255;
                    if (bb < 0) bb = 0;
                    if (bb > 255) bb = 255;
                    color = bb | (gg << 8) | (rr << 16) | (m << 24);
                    SetPixel(x, y, color);
                }
        }

        /// <summary>
        /// Scales each channel by nVal/100 about a midpoint near 127. With nVal 150, dwPixel is
        /// (int)(-63.5) = -63, so 200 becomes 237, 50 becomes 12, and 127 stays 127.
        /// </summary>
        public void Contrast(double nVal)
        {
            double b = nVal / 100.0;
            int dwPixel = (int)(127 * (1 - b));
            int color;
            int r, g, bb;
            for (int i = 0; i < nheight; i++)
                for (int j = 0; j < nwidth; j++)
                {
                    color = GetPixel(j, i);
                    bb = color & 0xff; color >>= 8;
                    g = color & 0xff; color >>= 8;
                    r = color & 0xff; color >>= 8;
                    int m = color;
                    r = (int)(r * b) + dwPixel;
                    g = (int)(g * b) + dwPixel;
                    bb = (int)(bb * b) + dwPixel;
                    if (r < 0) r = 0;
                    if (r > 255) r = 255;
                    if (g < 0) g = 0;
                    if (g > 255) g = 255;
                    if (bb < 0) bb = 0;
                    if (bb > 255) bb = 255;
                    color = bb | (g << 8) | (r << 16) | (m << 24);
                    SetPixel(j, i, color);
                }
            
        }

        /// <summary>
        /// Maps each channel through a table built from 255×(i/255)^dVal. With dVal 2, 128 becomes
        /// 64. Values below 0.02 do nothing, and alpha is kept as it was.
        /// </summary>
        public void Gamma(double dVal)
        {
            if (dVal < 0.02)
                return;

            byte[] tabR = new byte[256];
            for (int i = 0; i < 256; i++)
                tabR[i] = i == 0 ? (byte)0 : (byte)(255 * Math.Exp(dVal * Math.Log(i / 255.0)));

            uint color;
            int r, g, b, a;
            for (int i = 0; i < nheight; i++)
                for (int j = 0; j < nwidth; j++)
                {
                    color = (uint)GetPixel(j, i);
                    a = (int)(color >> 24);
                    // On a uint, shifting left then right by 24 isolates one byte; here it is the
                    // red byte.
                    r = (int)((color << 8) >> 24);
                    g = (int)((color << 16) >> 24);
                    b = (int)((color << 24) >> 24);
                    r = tabR[r];
                    g = tabR[g];
                    b = tabR[b];
                    color = (uint)(b | (g << 8) | (r << 16) | (a << 24));
                    SetPixel(j, i, (int)color);
                }
        }
      
        /// <summary>
        /// Tints by brightness. A pixel's channel average k maps through a table that ramps from
        /// black to (R,G,B) at k equal to their average, then from (R,G,B) to white at 255. Any
        /// argument outside 0..255 does nothing.
        /// </summary>
        public void Hue(int R, int G, int B)
        {
            if (R < 0 || R > 255 || G < 0 || G > 255 || B < 0 || B > 255)
                return;

            int[] rs = new int[256];
            int[] gs = new int[256];
            int[] bs = new int[256];
            int m,k;
            // With R 200, G 100, B 0, size is 100: k 50 maps to (100,50,0), k 100 maps to
            // (200,100,0), and the second loop overwrites index 100 with the same colour.
            int size = (R + G + B) / 3;
            // size is at most 255, so size2 is at least 1 and the second loop always runs.
            int size2 = 256 - size;
            double factor, factor2;
            if (size > 0)
            {
                factor = 1.0 / size;
                for (m = 0; m <= size; m++)
                {
                    factor2 = factor * m;
                    rs[m] = (int)(R * factor2);
                    gs[m] = (int)(G * factor2);
                    bs[m] = (int)(B * factor2);
                }
            }
            if (size2 > 0)
            {
                factor = 1.0 / size2;
                for (m = size; m < 256; m++)
                {
                    factor2 = factor * (m - size);
                    rs[m] = (int)(R * (1 - factor2) + 255 * factor2);
                    gs[m] = (int)(G * (1 - factor2) + 255 * factor2);
                    bs[m] = (int)(B * (1 - factor2) + 255 * factor2);
                }
            }
            uint color;
            int r, g, b;
            for (int i = 0; i < nheight; i++)
                for (int j = 0; j < nwidth; j++)
                {
                    color = (uint)GetPixel(j, i);
                    r = (int)((color << 8) >> 24);
                    g = (int)((color << 16) >> 24);
                    b = (int)((color << 24) >> 24);
                    k = (r + g + b) / 3;
                    color = (uint)((rs[k] << 16) + (gs[k] << 8) + bs[k] + 0xff000000);
                    SetPixel(j, i, (int)color);
                }
        }

        /// <summary>
        /// Replaces each pixel with its luminance grey, using the same weights as FocalBW, and
        /// forces alpha to opaque. Pure red (255,0,0) gives 54.
        /// </summary>
        public void Desaturate()
        {
            uint color;
            byte r, g, b, ii;
            for (int i = 0; i < nheight; i++)
                for (int j = 0; j < nwidth; j++)
                {
                    color = (uint)GetPixel(j, i);
                    r = (byte)((color << 8) >> 24);
                    g = (byte)((color << 16) >> 24);
                    b = (byte)((color << 24) >> 24);
                    ii = (byte)(0.2125 * r + 0.7154 * g + 0.0721 * b);
                    color = (uint)((ii << 16) + (ii << 8) + ii + 0xff000000);
                    SetPixel(j, i, (int)color);
                }
        }
        
        /// <summary>
        /// Subtracts each channel from 255 and forces alpha to opaque; alpha is never inverted.
        /// </summary>
        public void Invert()
        {
            uint color;
            uint r, g, b;
            for (int i = 0; i < nheight; i++)
                for (int j = 0; j < nwidth; j++)
                {
                    color = (uint)GetPixel(j, i);
                    r = (color << 8) >> 24;
                    g = (color << 16) >> 24;
                    b = (color << 24) >> 24;
                    r = 255 - r;
                    g = 255 - g;
                    b = 255 - b;
                    color = (r << 16) + (g << 8) + b + 0xff000000;
                    SetPixel(j, i, (int)color);
                }
        }
        
        /// <summary>
        /// Scales each channel by a percentage, so 100 keeps it, 50 halves it and 200 doubles it,
        /// capping at 255. Negative arguments do nothing, and alpha is kept.
        /// </summary>
        public void Lightness(int nRedVal, int nGreenVal, int nBlueVal)
        {
            if (nRedVal < 0 || nGreenVal < 0 || nBlueVal < 0)
                return;
            int color, r, g, bb;
            double rfactor, gfactor, bfactor;
            rfactor = nRedVal / 100.0;
            gfactor = nGreenVal / 100.0;
            bfactor = nBlueVal / 100.0;
            for (int i = 0; i < nheight; i++)
                for (int j = 0; j < nwidth; j++)
                {
                    color = GetPixel(j, i);
                    bb = color & 0xff; color >>= 8;
                    g = color & 0xff; color >>= 8;
                    r = color & 0xff; color >>= 8;
                    int m = color;
                    r = (int)(r * rfactor);
                    g = (int)(g * gfactor);
                    bb = (int)(bb * bfactor);
                    if (r > 255) r = 255;
                    if (g > 255) g = 255;
                    if (bb > 255) bb = 255;
                    if (r < 0) r = 0;
                    if (g < 0) g = 0;
                    if (bb < 0) bb = 0;
                    color = bb | (g << 8) | (r << 16) | (m << 24);
                    SetPixel(j, i, color);
                }
        }
    }
}
