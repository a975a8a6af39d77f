/*
 * Renders text and power readings for a monitor display with GDI+. Text draws one line, centred
 * vertically, cut with an ellipsis when it is too wide. The colour helpers choose one of two
 * colours from a night flag. Readings splits a row into two or three equal columns, each holding a
 * label, a value and a unit, and shrinks a shared font scale until fixed sample strings fit both
 * the column width and the row height, then draws every column on one common baseline.
 */
using System;
using System.Drawing;

namespace JalneNo {
internal static class MonitorArt {
 // Draws text and fits it within supplied bounds.
 public static void Text(Graphics g, string text, Font font, Color color,
                         RectangleF bounds, StringAlignment alignment=StringAlignment.Near) {
  using (SolidBrush brush=new SolidBrush(color)) {
   using (StringFormat format=new StringFormat()) {
    format.Alignment=alignment;format.LineAlignment=StringAlignment.Center;
    // NoWrap with EllipsisCharacter keeps overflowing text on one line and ends it with an
    // ellipsis instead of wrapping.
    format.FormatFlags=StringFormatFlags.NoWrap;format.Trimming=StringTrimming.EllipsisCharacter;
    g.DrawString(text,font,brush,bounds,format);
   }
  }
 }
 public static Color Cyan(bool night){return night?Color.FromArgb(245,55,40):Color.FromArgb(48,226,246);}
 public static Color Silver(bool night){return DisplayPalette.Caption(night);}
 public static Color Amber(bool night){return night?Color.FromArgb(255,139,92):Color.FromArgb(255,188,43);}
 public static Font Font(float size, FontStyle style=FontStyle.Regular) {
  // Size is in pixels with a floor of 7, so the font does not follow screen DPI.
  return new Font("Arial",Math.Max(7,size),style,GraphicsUnit.Pixel);
 }
 internal static void Readings(Graphics g,RectangleF row,bool night,string forward,
  string reflected,string temperature=null,string temperatureUnit="°C",string thirdLabel="Temp") {
  string[] labels=temperature==null?new[]{"Forward Power","Reflected Power"}:new[]{"Forward Power","Reflected Power",thirdLabel};
  string[] values=temperature==null?new[]{forward,reflected}:new[]{forward,reflected,temperature};
  string[] units=temperature==null?new[]{"W","W"}:new[]{"W","W",temperatureUnit};
  // Columns are sized from these fixed sample strings, not the live values, so positions do not
  // move as readings change; the third sample is "999" only when thirdLabel is "Temp".
  string[] samples=temperature==null?new[]{"1650","9999"}:new[]{"1650","9999",thirdLabel=="Temp"?"999":"1650.0"};
  Color[] colors={DisplayPalette.Reading(night),DisplayPalette.Reading(night),
                  DisplayPalette.Temperature(night)};
  // The reference layout is 42 pixels high and 520 or 760 wide; a row 84 high by 1040 wide with
  // two columns gives scale 2, so fonts of 36 and 68 pixels.
  float scale=Math.Min(row.Height/42f,row.Width/(temperature==null?520f:760f));
  using (StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone()) {
   format.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces|StringFormatFlags.NoWrap;
   // Attempts 0 to 3 may shrink the scale and retry; the fifth attempt draws even if the text
   // still does not fit, since font floors of 6 and 7 pixels can stop it fitting.
   for (int attempt=0;attempt<5;attempt++) {
    using (Font smallFont=new Font("Arial",Math.Max(6,18*scale),FontStyle.Italic,GraphicsUnit.Pixel)) {
     using (Font largeFont=new Font("Arial",Math.Max(7,34*scale),FontStyle.Italic,GraphicsUnit.Pixel)) {
      float columnWidth=row.Width/labels.Length;float gap=Math.Max(2,4*scale);float resize=1;
      float[] labelWidths=new float[labels.Length];float[] rowWidths=new float[labels.Length];
      for(int i=0;i<labels.Length;i++){
       labelWidths[i]=g.MeasureString(labels[i],smallFont,int.MaxValue,format).Width;
       rowWidths[i]=labelWidths[i]+gap+g.MeasureString(samples[i],largeFont,int.MaxValue,format).Width+
        gap+g.MeasureString(units[i],smallFont,int.MaxValue,format).Width;
       resize=Math.Min(resize,(columnWidth-8)/Math.Max(1,rowWidths[i]));
      }
      float ascent=AlignedIndicatorLabel.Ascent(largeFont,g.DpiY),descent=AlignedIndicatorLabel.Descent(largeFont,g.DpiY);
      // Keep both labels and digits within the row height.
      resize=Math.Min(resize,row.Height/Math.Max(1,ascent+descent));
      // A resize of 0.8 multiplies scale by 0.768; the 0.96 factor shrinks a little beyond the
      // exact ratio.
      if(resize<1&&attempt<4){scale*=Math.Max(0.1f,resize*0.96f);continue;}
      float baseline=row.Top+(row.Height-ascent-descent)/2+ascent;
      for (int i=0;i<labels.Length;i++) {
       // Each group is centred in its column using the width of the sample, not of the actual
       // value.
       float x=row.Left+columnWidth*i+(columnWidth-rowWidths[i])/2;
       using(SolidBrush label=new SolidBrush(Silver(night))){using(SolidBrush value=new SolidBrush(colors[i])){
        g.DrawString(labels[i],smallFont,label,x,baseline-AlignedIndicatorLabel.Ascent(smallFont,g.DpiY),format);x+=labelWidths[i]+gap;
        g.DrawString(values[i],largeFont,value,x,baseline-ascent,format);
        // The unit follows the actual value's width, so it can sit closer or farther than the
        // sample allowed.
        x+=g.MeasureString(values[i],largeFont,int.MaxValue,format).Width+gap;
        g.DrawString(units[i],smallFont,label,x,baseline-AlignedIndicatorLabel.Ascent(smallFont,g.DpiY),format);
       }}
      }
      break;
     }
    }
   }
  }
 }
}
}
