/*
 * Displays a level and a held peak, each clamped to 0..1, as a horizontal bar control. In day mode
 * it stretches empty artwork across the client area, then draws the scale artwork clipped to the
 * filled width and a white peak marker. Themes other than 0 draw recoloured copies of both images,
 * built by CreateTheme when the theme is selected; switching themes releases the old theme's
 * copies first. Night mode ignores the artwork and draws red segments instead. SetLevel supplies
 * values, and Space or Return raises Click.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace JalneNo {
public sealed class PowerBarMeter : Control {
 /// <summary>
 /// Each name pairs with the palette at the same index.
 /// </summary>
 static readonly string[] themeNames={"Original","Blue","Turquoise","Violet","Amber"};
 /// <summary>
 /// The four stops bound three bands, one between each pair of neighbouring palette colours.
 /// </summary>
 static readonly double[] paletteStops={0,.50,.80,1};
 static readonly Color[][] palettes={
  new[]{Color.Lime,Color.Yellow,Color.Orange,Color.Red},
  new[]{Color.FromArgb(25,110,255),Color.FromArgb(0,240,255),Color.FromArgb(255,175,20),Color.FromArgb(255,40,15)},
  new[]{Color.FromArgb(0,225,210),Color.FromArgb(80,255,165),Color.FromArgb(255,200,0),Color.FromArgb(255,65,15)},
  new[]{Color.FromArgb(155,65,255),Color.FromArgb(255,65,210),Color.FromArgb(255,155,20),Color.FromArgb(255,45,30)},
  new[]{Color.FromArgb(255,205,20),Color.FromArgb(255,130,0),Color.FromArgb(255,80,100),Color.FromArgb(255,20,35)}};
 public static int ThemeCount { get { return palettes.Length; } }
 public string ThemeName { get { return themeNames[themeIndex]; } }
 /// <summary>
 /// The themed arrays are indexed by theme; slot 0 stays empty because theme 0 draws the original
 /// images.
 /// </summary>
 readonly Image scaleImage, emptyImage; readonly int nominalNightSegmentCount; readonly Bitmap[] themedImages=new Bitmap[ThemeCount], themedEmptyImages=new Bitmap[ThemeCount];
 int themeIndex; double level, peak; bool nightMode;
 public int ThemeIndex { get{return themeIndex;} set {
  // The index wraps in both directions: -1 becomes 4 and 7 becomes 2.
  int next=((value%ThemeCount)+ThemeCount)%ThemeCount;
  if(next==themeIndex)return;ReleaseTheme(themeIndex);
  if(next!=0&&scaleImage!=null&&themedImages[next]==null)themedImages[next]=CreateTheme(next,scaleImage,false);
  if(next!=0&&emptyImage!=null&&themedEmptyImages[next]==null)themedEmptyImages[next]=CreateTheme(next,emptyImage,true);
  themeIndex=next;Invalidate();} }
 void ReleaseTheme(int theme){if(theme<=0||theme>=ThemeCount)return;if(themedImages[theme]!=null){themedImages[theme].Dispose();themedImages[theme]=null;}if(themedEmptyImages[theme]!=null){themedEmptyImages[theme].Dispose();themedEmptyImages[theme]=null;}}
 public bool NightMode { get{return nightMode;} set{if(nightMode==value)return;nightMode=value;Invalidate();} }
 public double Level { get{return level;} } public double Peak { get{return peak;} }
 public PowerBarMeter(Image scaleImage,Image emptyImage,int nightSegments=0){
  this.scaleImage=scaleImage;this.emptyImage=emptyImage;
  // Without an explicit count, one segment per 12 artwork pixels with a minimum of 12; with no
  // artwork, 360 gives 30.
  this.nominalNightSegmentCount=nightSegments>0?nightSegments:Math.Max(12,(scaleImage==null?360:scaleImage.Width)/12);
  SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
  BackColor=Color.FromArgb(25,30,30);TabStop=true;Cursor=Cursors.Hand;AccessibleRole=AccessibleRole.Indicator;
 }
 public void SetLevel(double value,double heldPeak,bool active){
  // An inactive meter shows zero, and nothing repaints when both values are unchanged.
  double nextLevel=active?Clamp(value):0,nextPeak=active?Clamp(heldPeak):0;if(nextLevel==level&&nextPeak==peak)return;
  level=nextLevel;peak=nextPeak;Invalidate();
 }
 internal static double Clamp(double value){if(double.IsNaN(value)||double.IsInfinity(value))return 0;return Math.Max(0,Math.Min(1,value));}
 static Color PaletteColor(int theme,double position){
  // Position 0.65 falls in band 1, fraction (0.65-0.5)/0.3 = 0.5, giving the midpoint of palette
  // colours 1 and 2; position 1 gives the last colour.
  int band=position<.50?0:(position<.80?1:2);double fraction=(position-paletteStops[band])/(paletteStops[band+1]-paletteStops[band]);
  Color a=palettes[theme][band],b=palettes[theme][band+1];
  return Color.FromArgb((int)Math.Round(a.R+(b.R-a.R)*fraction),(int)Math.Round(a.G+(b.G-a.G)*fraction),(int)Math.Round(a.B+(b.B-a.B)*fraction));
 }
 Bitmap CreateTheme(int theme,Image artwork,bool empty){
  // The copy is 32-bit ARGB so that the LockBits call below can read it as four bytes per pixel.
  Bitmap source=artwork as Bitmap;Bitmap result=source!=null?source.Clone(new Rectangle(0,0,source.Width,source.Height),PixelFormat.Format32bppArgb):new Bitmap(artwork);
  Color[] target=new Color[result.Width];int[] targetMax=new int[result.Width];bool[] reference=new bool[result.Width];int y=result.Height/2;
  for(int x=0;x<result.Width;x++){
   Color pixel=result.GetPixel(x,y);int max=Math.Max(pixel.R,Math.Max(pixel.G,pixel.B)),min=Math.Min(pixel.R,Math.Min(pixel.G,pixel.B));
   // Only the middle row decides each column's colour; grey or transparent pixels leave that
   // column unchanged. Hue 120 maps to 0 and hue 0 to 1 (hue 60 gives 0.5), hues above 180 count
   // as 0, and empty artwork always takes the first palette colour.
   if(max==min||pixel.A==0)continue;float hue=pixel.GetHue();if(hue>180f)hue=0;double position=empty?0:Clamp((120f-hue)/120.0);
   target[x]=PaletteColor(theme,position);targetMax[x]=Math.Max(target[x].R,Math.Max(target[x].G,target[x].B));reference[x]=true;
  }
  BitmapData data=result.LockBits(new Rectangle(0,0,result.Width,result.Height),ImageLockMode.ReadWrite,PixelFormat.Format32bppArgb);
  try{
   int stride=Math.Abs(data.Stride);byte[] bytes=new byte[stride*result.Height];Marshal.Copy(data.Scan0,bytes,0,bytes.Length);
   for(int row=0;row<result.Height;row++)for(int x=0;x<result.Width;x++){
    int offset=row*stride+x*4;if(!reference[x]||bytes[offset+3]==0)continue;
    int max=Math.Max(bytes[offset+2],Math.Max(bytes[offset+1],bytes[offset]));
    int min=Math.Min(bytes[offset+2],Math.Min(bytes[offset+1],bytes[offset]));int range=max-min;
    if(max==min||bytes[offset+3]==0)continue;
    Color color=target[x];int scale=targetMax[x];
    // Each pixel keeps its own minimum and channel range but takes the target hue: max 200, min 40
    // and target (255,128,0) give R 200, G 40+160*128/255 = 120, B 40. Bytes are stored B, G, R,
    // A.
    bytes[offset+2]=(byte)(min+range*color.R/scale);
    bytes[offset+1]=(byte)(min+range*color.G/scale);
    bytes[offset]=(byte)(min+range*color.B/scale);
   }
   Marshal.Copy(bytes,0,data.Scan0,bytes.Length);
  }finally{result.UnlockBits(data);} return result;
 }
 void PaintRange(Graphics graphics,int left,int right){
  // Saving and restoring the state stops this clip from also hiding the peak marker drawn
  // afterwards.
  if(scaleImage==null||right<=left)return;var state=graphics.Save();
  graphics.SetClip(new Rectangle(left,0,right-left,Height));
  Image source=themeIndex==0?scaleImage:themedImages[themeIndex];
  // The whole image is stretched to the client area and only the clipped part shows, so the
  // artwork is revealed rather than squeezed.
  graphics.DrawImage(source,ClientRectangle,new Rectangle(0,0,source.Width,source.Height),GraphicsUnit.Pixel);graphics.Restore(state);
 }
 protected override void OnKeyDown(KeyEventArgs e){
  if(e.KeyCode==Keys.Space||e.KeyCode==Keys.Return){OnClick(EventArgs.Empty);e.Handled=true;e.SuppressKeyPress=true;} base.OnKeyDown(e);
 }
 protected override void Dispose(bool disposing){
  // Only the cached themed copies are disposed here; the two images passed to the constructor are
  // not.
  if(disposing){foreach(Bitmap bitmap in themedImages)if(bitmap!=null)bitmap.Dispose();foreach(Bitmap bitmap in themedEmptyImages)if(bitmap!=null)bitmap.Dispose();}
  base.Dispose(disposing);
 }
 protected override void OnPaint(PaintEventArgs e){
  if(nightMode){PaintNightSegments(e.Graphics);return;}
  e.Graphics.Clear(BackColor);e.Graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
  if(emptyImage!=null){
   Image source=themeIndex==0?emptyImage:themedEmptyImages[themeIndex];
   e.Graphics.DrawImage(source,ClientRectangle,new Rectangle(0,0,source.Width,source.Height),GraphicsUnit.Pixel);
  }
  int filled=(int)Math.Round(Width*level);
  PaintRange(e.Graphics,0,filled);
  // The marker ends at the peak pixel and is max(2, Width/190) wide: width 380 and peak 0.75 fill
  // pixels 283 to 284.
  if(peak>level&&peak>0){int peakPx=(int)Math.Round(Width*peak);int gap=Math.Max(2,Width/190);int left=Math.Max(0,peakPx-gap);e.Graphics.FillRectangle(Brushes.White,left,0,Math.Max(1,peakPx-left),Height);}
 }
 void PaintNightSegments(Graphics graphics){
  graphics.Clear(Color.Black);if(Width<1||Height<1)return;
  // Segments are capped so each slot is at least about 3 pixels; width 360 with 30 segments gives
  // 12-pixel slots with a 5-pixel gap, inset by a twelfth of the height top and bottom.
  int count=Math.Min(nominalNightSegmentCount,Math.Max(1,Width/3));float slot=(float)Width/count;int gap=Math.Max(1,(int)Math.Round(slot*.45));int vertical=Math.Max(1,Height/12);
  // Ceiling lights at least one segment for any positive level; peak 0.5 with 30 segments marks
  // index 14, and that segment takes the peak colour even when it is also lit.
  int lit=level<=0?0:Math.Min(count,(int)Math.Ceiling(level*count));int peakIndex=peak>level&&peak>0?Math.Min(count-1,(int)Math.Ceiling(peak*count)-1):-1;
  using(Brush dark=new SolidBrush(Color.FromArgb(25,2,2)),bright=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(250,49,38),Color.FromArgb(135,9,8),90f),peakBrush=new SolidBrush(Color.FromArgb(255,111,88)))
   for(int i=0;i<count;i++){int x=(int)Math.Round(i*slot),rightEdge=(int)Math.Round((i+1)*slot)-gap;Rectangle segment=new Rectangle(x,vertical,Math.Max(1,rightEdge-x),Math.Max(1,Height-vertical*2));
    graphics.FillRectangle(i==peakIndex?peakBrush:(i<lit?bright:dark),segment);}
 }
}
}
