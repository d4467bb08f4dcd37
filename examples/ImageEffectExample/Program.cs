/*
 * Reads a binary PPM, copies the 32×24 region at X, Y into a bitmap of its own and passes both to
 * ImageEffects through SetChoose. It then finds the effect named on the command line by
 * reflection, converts the remaining arguments to that method's parameter types and runs it.
 * Finally it writes the picture returned by GetSource as a PPM.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using Alleza.Silverlight.ImageEffect;

namespace ImageEffectExample
{
    // Does with a picture file what a Silverlight page does with the library:
    // chooses the 32×24 region at X, Y, applies one effect to it and writes the picture out.
    static class Program
    {
        /// <summary>
        /// Only these names can be invoked, and each must also be a public method of ImageEffects;
        /// otherwise GetMethod yields null and the usage text is shown.
        /// </summary>
        static readonly string[] Effects = { "AntiNoise", "Blur", "Diffuse", "Emboss", "FocalBW", "Monochrome", "Mosaic", "Noise",
            "Sharpen", "SharpenEdge", "Twirl", "Median", "Brightness", "Contrast", "Gamma", "Hue", "Desaturate", "Invert", "Lightness" };

        static int Main(string[] args)
        {
            var method = args.Length >= 5 && Effects.Contains(args[4]) ? typeof(ImageEffects).GetMethod(args[4]) : null;
            // Every argument after the fifth is one parameter, so an effect taking one int needs
            // exactly six arguments; any mismatch exits with code 2.
            if (method == null || method.GetParameters().Length != args.Length - 5)
            {
                Console.Error.WriteLine("usage: dotnet run --project examples/ImageEffectExample -- IN.ppm OUT.ppm X Y EFFECT [NUMBER...]; EFFECT is one of " + string.Join(", ", Effects));
                return 2;
            }
            var picture = ReadPpm(args[0]);
            int x = int.Parse(args[2]), y = int.Parse(args[3]);
            var selection = new WriteableBitmap(32, 24);
            // X+32 must not exceed the picture width and Y+24 its height; otherwise reads land in
            // the next row or outside the array.
            for (int j = 0; j < 24; j++)
                for (int i = 0; i < 32; i++)
                    selection.Pixels[j * 32 + i] = picture.Pixels[(j + y) * picture.PixelWidth + i + x];
            var effects = new ImageEffects(picture);
            effects.SetChoose(selection, x, y);
            // Text is parsed with the invariant culture, so a decimal value such as 2.0 for Gamma
            // is written with a dot on any locale.
            method.Invoke(effects, method.GetParameters()
                .Select((p, i) => Convert.ChangeType(args[5 + i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
            WritePpm(args[1], effects.GetSource());
            return 0;
        }

        // Binary PPM: "P6", width, height, maxval 255, one whitespace byte, then RGB bytes.
        static WriteableBitmap ReadPpm(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int pos = 0;
            var header = new string[4];
            for (int k = 0; k < 4; k++)
            {
                while (char.IsWhiteSpace((char)data[pos])) pos++;
                int start = pos;
                while (!char.IsWhiteSpace((char)data[pos])) pos++;
                header[k] = Encoding.ASCII.GetString(data, start, pos - start);
            }
            // Exactly one whitespace byte follows maxval; no more is skipped, because the first
            // pixel byte may itself be a whitespace value.
            pos++;
            if (header[0] != "P6" || header[3] != "255")
                throw new InvalidDataException(path + " is not a binary PPM (P6) with maxval 255");
            var bitmap = new WriteableBitmap(int.Parse(header[1]), int.Parse(header[2]));
            for (int i = 0; i < bitmap.Pixels.Length; i++, pos += 3)
                bitmap.Pixels[i] = unchecked((int)0xFF000000) | data[pos] << 16 | data[pos + 1] << 8 | data[pos + 2];
            return bitmap;
        }

        static void WritePpm(string path, WriteableBitmap bitmap)
        {
            byte[] header = Encoding.ASCII.GetBytes("P6\n" + bitmap.PixelWidth + " " + bitmap.PixelHeight + "\n255\n");
            var data = new byte[header.Length + bitmap.Pixels.Length * 3];
            header.CopyTo(data, 0);
            for (int i = 0, pos = header.Length; i < bitmap.Pixels.Length; i++, pos += 3)
            {
                int color = bitmap.Pixels[i];
                // Alpha is dropped, and each cast keeps only the low 8 bits, so 0xFF0A141E is
                // written as 10, 20, 30.
                data[pos] = (byte)(color >> 16);
                data[pos + 1] = (byte)(color >> 8);
                data[pos + 2] = (byte)color;
            }
            File.WriteAllBytes(path, data);
        }
    }
}
