/*
 * Processes seal images with System.Drawing. Change makes light pixels transparent, and CutImage
 * slices an image into side-by-side strips. The helpers decode bytes into an Image and encode an
 * Image or Bitmap back into bytes. Change and CutImage both return PNG bytes produced by
 * BitmapToBytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DZQZ.SignBase
{
    class TransImageOpacity
    {
        //imgB: 印章文件的byte[]
        public static byte[] Change(byte[] imgByte)
        {
            Image image = BytesToImage(imgByte);
            // Copying into a new Bitmap gives a 32-bit ARGB surface that can store transparency.
            // The decoded image can then be disposed.
            Bitmap newBitmap = new Bitmap(image);
            image.Dispose();

            for (var x = 0; x < newBitmap.Width; x++)
            {
                for (var y = 0; y < newBitmap.Height; y++)
                {
                    var originalColor = newBitmap.GetPixel(x, y);
                    // A pixel counts as background only when R, G and B are all at least 150. For
                    // example, (200, 180, 160) becomes transparent, while (200, 100, 200) is kept.
                    if ((originalColor.R >= 150) && (originalColor.G >= 150) && (originalColor.B >= 150))
                    {
                        newBitmap.SetPixel(x, y, System.Drawing.Color.Transparent); // 把原来背景色为白色的地方替换成透明的
                    }
                }
            }

            // PNG keeps the new alpha channel, whatever format the input was.
            byte[] result = BitmapToBytes(newBitmap);
            newBitmap.Dispose();
            return result;
        }


        /// <summary>
        /// byte[]转换成Image
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static Image BytesToImage(byte[] buffer)
        {
            // The stream stays open because GDI+ needs the source stream for the whole lifetime of
            // an Image created by FromStream.
            MemoryStream ms = new MemoryStream(buffer);
            Image image = System.Drawing.Image.FromStream(ms);
            return image;
        }

        /// <summary>
        /// Image转换为格式byte[]
        /// </summary>
        public static byte[] ImageToBytes(Image image)
        {
            // Re-encodes in the image's RawFormat when that is JPEG, PNG, BMP, GIF or icon; any
            // other format is written as PNG.
            ImageFormat format = image.RawFormat;
            using (MemoryStream ms = new MemoryStream())
            {
                if (format.Equals(ImageFormat.Jpeg))
                {
                    image.Save(ms, ImageFormat.Jpeg);
                }
                else if (format.Equals(ImageFormat.Png))
                {
                    image.Save(ms, ImageFormat.Png);
                }
                else if (format.Equals(ImageFormat.Bmp))
                {
                    image.Save(ms, ImageFormat.Bmp);
                }
                else if (format.Equals(ImageFormat.Gif))
                {
                    image.Save(ms, ImageFormat.Gif);
                }
                else if (format.Equals(ImageFormat.Icon))
                {
                    image.Save(ms, ImageFormat.Icon);
                }
                else
                {
                    image.Save(ms, ImageFormat.Png);
                }
                byte[] buffer = new byte[ms.Length];
                //Image.Save()会改变MemoryStream的Position，需要重新Seek到Begin
                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        /// <summary>
        /// Bitmap转换为格式byte[]
        /// </summary>
        public static byte[] BitmapToBytes(Bitmap bitmap)
        {
            MemoryStream ms = new MemoryStream();
            // Always encodes PNG. The stream is rewound before reading because Save leaves its
            // position at the end.
            bitmap.Save(ms, ImageFormat.Png);
            byte[] buffer = new byte[ms.Length];
            ms.Seek(0, SeekOrigin.Begin);
            ms.Read(buffer, 0, Convert.ToInt32(ms.Length));
            return buffer;
        }
		
		
		 /// <summary>
		 /// Splits imgData into num strips in a single row and returns them left to right as PNG
		 /// bytes. A num of 0 throws DivideByZeroException in the width division.
		 /// </summary>
		 public static List<byte[]> CutImage(byte[] imgData,int num)
        {
			List<byte[]> retList = new List<byte[]>();
            int column = num;

            Bitmap imageset = new Bitmap(new MemoryStream(imgData));
            int row = 1;
            // Integer division gives each strip floor(Width / num) columns, and the last strip
            // also takes the remainder. For example, Width 100 and num 3 give strips of 33, 33 and
            // 34. With one row, each strip has the full height and Height % row is 0.
            int width = imageset.Width / column;  //图片切割宽度。
            int height = imageset.Height / row;   //图片切割高度。
            for (decimal h = 0; h < row; h++)
            {
                for (decimal w = 0; w < column; w++)
                {
                    Image img = null;
                    if (w == decimal.Subtract(column, 1) && imageset.Width % column != 0)//最后一列，判断是否除不尽
                    {
                        img = new Bitmap(width + imageset.Width % column, height + imageset.Height % row);
                    }
                    else
                    {
                        img = new Bitmap(width, height);
                    }

                    // i is declared outside the loops so the remainder loop below can continue
                    // from width when filling the last strip.
                    int i = 0, j = 0;
                    for (i = 0; i < width; i++)
                    {
                        for (j = 0; j < height; j++)
                        {
                            if (w * width + i < imageset.Width && h * height + j < imageset.Height)
                            {
                                ((Bitmap)img).SetPixel(i, j, imageset.GetPixel((int)(w * width + i), (int)(h * height + j)));
                            }
                        }
                    }
                    if (w == decimal.Subtract(column, 1))//最后一列，判断是否除不尽
                    {
                        if (imageset.Width % column != 0)
                        {
                            // Copies the leftover Width % column columns into the wider last
                            // strip, starting where the first loop stopped.
                            for (int temp = width + imageset.Width % column; i < temp; i++)
                            {
                                for (j = 0; j < height; j++)
                                {
                                    if (w * width + i < imageset.Width && h * height + j < imageset.Height)
                                    {
                                        ((Bitmap)img).SetPixel(i, j, imageset.GetPixel((int)(w * width + i), (int)(h * height + j)));
                                    }
                                }
                            }
                        }
                    }
                    // Each strip is encoded and disposed before the next one is built.
                    byte[] imgByte = BitmapToBytes((Bitmap)img);
                    img.Dispose();
					retList.Add(imgByte);
                }
            }

            imageset.Dispose();
            return retList;
        }
    }
}
