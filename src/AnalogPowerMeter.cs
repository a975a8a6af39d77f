using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalneNo {
/// <summary>Needle meter for forward power, drawn with GDI+: an arc scale of 0-1650 W, a needle for
/// the level and a mark for the held peak. Level and peak are fractions of full scale.</summary>
public sealed class AnalogPowerMeter : Control {
 const double FullScale=1650;
 // Face, scale and needle colours of each theme.
 static readonly Color[][] themes={
  new[]{Color.FromArgb(236,226,196),Color.FromArgb(30,30,30),Color.FromArgb(200,30,20)},
  new[]{Color.FromArgb(8,22,28),Color.FromArgb(48,226,246),Color.FromArgb(255,188,43)},
  new[]{Color.FromArgb(20,16,8),Color.FromArgb(255,188,43),Color.White}};
 public static int ThemeCount { get { return themes.Length; } }
 int themeIndex; double level, peak; bool nightMode;
 public int ThemeIndex { get{return themeIndex;} set {
  // Wraps any integer into the theme range, as PowerBarMeter does.
  int next=((value%ThemeCount)+ThemeCount)%ThemeCount;if(next==themeIndex)return;themeIndex=next;Invalidate();} }
 public bool NightMode { get{return nightMode;} set{if(nightMode==value)return;nightMode=value;Invalidate();} }
 public AnalogPowerMeter(){
  SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
  BackColor=Color.Black;TabStop=true;Cursor=Cursors.Hand;AccessibleRole=AccessibleRole.Indicator;
 }
 public void SetLevel(double value,double heldPeak,bool active){
  // An inactive meter rests at zero with no peak. Unchanged values skip the repaint.
  double nextLevel=active?PowerBarMeter.Clamp(value):0,nextPeak=active?PowerBarMeter.Clamp(heldPeak):0;if(nextLevel==level&&nextPeak==peak)return;
  level=nextLevel;peak=nextPeak;Invalidate();
 }
 protected override void OnKeyDown(KeyEventArgs e){
  // Space and Enter act as a click because the control can take focus.
  if(e.KeyCode==Keys.Space||e.KeyCode==Keys.Return){OnClick(EventArgs.Empty);e.Handled=true;e.SuppressKeyPress=true;} base.OnKeyDown(e);
 }
 // The scale runs clockwise from 220 to 320 degrees (GDI+ angles, y down), so 0.5 points straight up.
 static PointF OnArc(PointF pivot,float radius,double position){
  double angle=(220+100*position)*Math.PI/180;return new PointF(pivot.X+radius*(float)Math.Cos(angle),pivot.Y+radius*(float)Math.Sin(angle));
 }
 protected override void OnPaint(PaintEventArgs e){
  Graphics g=e.Graphics;g.Clear(BackColor);if(Width<20||Height<20)return;g.SmoothingMode=SmoothingMode.AntiAlias;
  Color face=nightMode?Color.Black:themes[themeIndex][0],ink=nightMode?DisplayPalette.Caption(true):themes[themeIndex][1],
   needle=nightMode?DisplayPalette.Reading(true):themes[themeIndex][2];
  using(Brush brush=new SolidBrush(face))g.FillRectangle(brush,2,2,Width-4,Height-4);
  // The arc is 2r*cos(40) = 1.53r wide and rises r above the pivot; the drawing is centred.
  float radius=Math.Max(10,Math.Min((Width-24)/1.53f,Height-24));PointF pivot=new PointF(Width/2f,(Height+radius)/2f);
  using(Pen pen=new Pen(ink,Math.Max(1,radius/80)))using(Font font=MonitorArt.Font(radius/9)){
   g.DrawArc(pen,pivot.X-radius,pivot.Y-radius,radius*2,radius*2,220,100);
   // Minor ticks every 100 W; every fifth is long and labelled.
   for(int watts=0;watts<=FullScale;watts+=100){
    double position=watts/FullScale;bool major=watts%500==0;
    g.DrawLine(pen,OnArc(pivot,radius,position),OnArc(pivot,radius*(major?0.88f:0.94f),position));
    if(major){PointF at=OnArc(pivot,radius*0.76f,position);MonitorArt.Text(g,watts.ToString(),font,ink,new RectangleF(at.X-radius/4,at.Y-radius/14,radius/2,radius/7),StringAlignment.Center);}
   }
   MonitorArt.Text(g,"FORWARD W",font,ink,new RectangleF(pivot.X-radius/2,pivot.Y-radius*0.45f,radius,radius/7),StringAlignment.Center);
  }
  // The peak mark sits on the arc only above the needle.
  if(peak>level&&peak>0)using(Pen mark=new Pen(needle,Math.Max(2,radius/40)))g.DrawLine(mark,OnArc(pivot,radius*1.02f,peak),OnArc(pivot,radius*0.86f,peak));
  using(Pen pen=new Pen(needle,Math.Max(1.5f,radius/60)){EndCap=LineCap.Round})g.DrawLine(pen,pivot,OnArc(pivot,radius*0.95f,level));
  using(Brush hub=new SolidBrush(ink))g.FillEllipse(hub,pivot.X-radius/25,pivot.Y-radius/25,radius/12.5f,radius/12.5f);
 }
}
}
