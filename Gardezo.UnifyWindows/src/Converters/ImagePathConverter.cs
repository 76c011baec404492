/*
 * Turns a bound byte array or URI string into a BitmapImage. If decoding fails, it returns a
 * generated bitmap that reads IMAGE NOT AVAILABLE instead. That bitmap is drawn with
 * System.Drawing, saved as BMP into memory and decoded like any other image. ConvertBack gives
 * back the image's UriSource.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Gardezo.UnifyWindows.Converters;

public class ImagePathConverter : IValueConverter {
  public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
    var bytes = value as byte[];
    var url = value as string;
    // A null value, an empty string or any other type yields null, so the target shows nothing.
    if (bytes == null && string.IsNullOrEmpty(url)) {
      return null;
    }
    var bmp = new BitmapImage();
    try {
      bmp.BeginInit();
      if (bytes != null) {
        bmp.StreamSource = new MemoryStream(bytes);
      }
      // At most one source is set, because a value cannot be both a byte array and a string. A
      // malformed or relative string makes the Uri constructor throw, which leads to the
      // placeholder.
      if (url != null) {
        bmp.UriSource = new Uri(url);
      }
      // OnLoad decodes everything during EndInit, so load errors surface inside this try and the
      // memory stream is not read later.
      bmp.CacheOption = BitmapCacheOption.OnLoad;
      bmp.EndInit();
    } catch {
      try {
        // Disposing this stream when the block ends is harmless, because OnLoad has already copied
        // the pixels.
        using var sstream = new MemoryStream();
        bmp = new BitmapImage();
        bmp.BeginInit();
        var image = DrawText("  IMAGE  \n   NOT   \nAVAILABLE",
          new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 32, System.Drawing.FontStyle.Bold),
          System.Drawing.Color.Black, System.Drawing.Color.White, false);
        image.Save(sstream, System.Drawing.Imaging.ImageFormat.Bmp);
        sstream.Position = 0;
        bmp.StreamSource = sstream;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
      } catch {
        return null;
      }
    }
    return bmp;
  }

  /// <summary>
  /// Measures the text on a throwaway 1 by 1 bitmap, then makes a bitmap of that size, or a square
  /// of the longer side when square is set, and centres the text on it.
  /// </summary>
  private System.Drawing.Image DrawText(String text, System.Drawing.Font font, System.Drawing.Color textColor, System.Drawing.Color backColor, bool square) {

    //first, create a dummy bitmap just to get a graphics object
    System.Drawing.Image img = new System.Drawing.Bitmap(1, 1);
    System.Drawing.Graphics drawing = System.Drawing.Graphics.FromImage(img);

    //measure the string to see how big the image needs to be
    System.Drawing.SizeF textSize = drawing.MeasureString(text, font);

    //free up the dummy image and old graphics object
    img.Dispose();
    drawing.Dispose();

    //create a new image of the right size
    int side = Math.Max((int)textSize.Width, (int)textSize.Height);
    int textHeight = (int)textSize.Height;
    int imageHeight = square ? side : (int)textSize.Height;
    int imageWidth = square ? side : (int)textSize.Width;
    img = new System.Drawing.Bitmap(imageWidth, imageHeight);

    drawing = System.Drawing.Graphics.FromImage(img);

    //paint the background
    drawing.Clear(backColor);
    System.Drawing.Brush textBrush = new System.Drawing.SolidBrush(textColor);
    drawing.DrawString(text, font, textBrush, imageWidth / 2 - (int)textSize.Width / 2, imageHeight / 2 - textHeight / 2);
    drawing.Save();
    textBrush.Dispose();
    drawing.Dispose();
    return img;
  }

  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
    // Throws if the target holds anything but a BitmapImage. For images built from bytes,
    // UriSource is null.
    var img = (BitmapImage)value;
    return img.UriSource;
  }
}
