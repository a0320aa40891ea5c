/*
 * Draws an image in the console by scaling it down and printing each pixel as a shade character in
 * a foreground and background color picked from a 16-entry palette. ConsoleWriteImage resizes the
 * bitmap and feeds pixels to ConsoleWritePixel one at a time, and DrawLogo loads the logo file and
 * prints it with a banner below.
 */
using System;
using System.Drawing;
using System.Linq;
using Humanlights.Extensions;
using Megabot.Data;
using Colorful;

namespace Megabot.Launcher.Extensions
{
	internal class ImageToConsoleEx
	{
		/// <summary>
		/// The 16 entries are indexed 0 to 15, and those indices are cast straight to ConsoleColor
		/// when the pixel is written.
		/// </summary>
		private static int[] cColors = { 0x000000, 0x000080, 0x008000, 0x008080, 0x800000, 0x800080, 0x808000, 0xC0C0C0, 0x808080, 0x0000FF, 0x00FF00, 0x00FFFF, 0xFF0000, 0xFF00FF, 0xFFFF00, 0xFFFFFF };

		public static void ConsoleWritePixel(Color cValue)
		{
			Color[] cTable = cColors.Select(x => Color.FromArgb(x)).ToArray();
			char[] rList = new char[] { '░', '▒', '▓', '█' }; // solid character for increased resolution
			// The symbol slot holds a coverage count from 1 to 4, not an index, which is why it is
			// reduced by one when rList is indexed.
			int[] bestHit = new int[] { 0, 0, 4, int.MaxValue }; // ForeColor, BackColor, Symbol, Score
			// Coverage is tried from 4 down to 1, and only a strictly lower score replaces the
			// best hit, so on a tie the denser character found first is kept.
			for (int rChar = rList.Length; rChar > 0; rChar--)
			{
				for (int cFore = 0; cFore < cTable.Length; cFore++)
				{
					for (int cBack = 0; cBack < cTable.Length; cBack++)
					{
						// Blends foreground and background weighted by coverage; with a red of 255
						// over 0 at rChar 2 this gives (510 + 0) / 4 = 127, and at rChar 4 it is
						// the foreground color exactly.
						int R = (cTable[cFore].R * rChar + cTable[cBack].R * (rList.Length - rChar)) / rList.Length;
						int G = (cTable[cFore].G * rChar + cTable[cBack].G * (rList.Length - rChar)) / rList.Length;
						int B = (cTable[cFore].B * rChar + cTable[cBack].B * (rList.Length - rChar)) / rList.Length;
						int iScore = (cValue.R - R) * (cValue.R - R) + (cValue.G - G) * (cValue.G - G) + (cValue.B - B) * (cValue.B - B);
						// The half and three-quarter shades are ruled out when their squared
						// distance is over 50000, while the solid and lightest shades are always
						// considered.
						if (!(rChar > 1 && rChar < 4 && iScore > 50000))
						{
							if (iScore < bestHit[3])
							{
								bestHit[3] = iScore;
								bestHit[0] = cFore;
								bestHit[1] = cBack;
								bestHit[2] = rChar;
							}
						}
					}
				}
			}
			System.Console.ForegroundColor = (ConsoleColor)bestHit[0];
			System.Console.BackgroundColor = (ConsoleColor)bestHit[1];
			System.Console.Write(rList[bestHit[2] - 1]);
		}

		public static void ConsoleWriteImage(Bitmap source, int scale = 75)
		{
			// Fits the larger side to scale: a 150x100 image at scale 75 gives 0.5, so 75x50.
			decimal sMax = Math.Min(Decimal.Divide(scale, source.Width), Decimal.Divide(scale, source.Height));
			Size sSize = new Size((int)(source.Width * sMax), (int)(source.Height * sMax));
			using Bitmap bSource = new Bitmap(source, sSize.Width * 2, sSize.Height); // scaling
			for (int iLoopY = 0; iLoopY < sSize.Height; iLoopY++)
			{
				for (int iLoopX = 0; iLoopX < sSize.Width; iLoopX++)
				{
					ConsoleWritePixel(bSource.GetPixel(iLoopX * 2, iLoopY));
					ConsoleWritePixel(bSource.GetPixel(iLoopX * 2 + 1, iLoopY));
				}
				System.Console.WriteLine();
			}
			// Resets the colors so that later console output does not keep the last pixel's
			// colors.
			System.Console.ResetColor();
		}

		public static void DrawLogo()
		{
			using (Image image = Image.FromFile(Defines.RootFolder + "logo"))
			using (Bitmap bitmap = new Bitmap(image))
			{
				ConsoleWriteImage(bitmap, 67);
			}
			Colorful.Console.WriteLine("   MEGABOT v1.0 Discord bot launcher which manages externally written Bots and Mod plugins.", Color.LightBlue);
			Colorful.Console.WriteLine("   © Jan Novak 2018 All rights reserved. This piece of software has been developed by jan (jan.novak@example.com).", Color.LightBlue);
			Colorful.Console.WriteLine();
		}
	}
}
