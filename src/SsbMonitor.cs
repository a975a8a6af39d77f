/*
 * Draws a live SSB power display: a header with a live indicator and a history-length combo box, a
 * readings strip, and two scrolling graphs of forward and reflected watts over the last 1 to 30
 * seconds. Callers push each measurement through Advance, which updates the reading text and
 * appends to a TransmissionHistory. OnPaint takes the sample window ending at the latest time and
 * hands it to DrawGraph for each trace. DrawGraph breaks traces at invalid samples and time gaps,
 * and fills short intervals with points from Smoothed, a clamped cubic interpolation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JalneNo {
 internal sealed class SsbMonitor:Control{
  readonly ComboBox historyChoice;
  readonly TransmissionHistory history=new TransmissionHistory();
  /// <summary>
  /// Text for the readings strip; it is "--" whenever the latest sample is invalid or history was
  /// reset.
  /// </summary>
  string forward="--",reflected="--";
  /// <summary>
  /// now is the time of the latest sample and anchors the right edge of both graphs.
  /// </summary>
  double now;bool available,demo,night;
  /// <summary>
  /// Replaced by LayoutInputs as the control scales; the combo box and its owner-drawn items use
  /// it.
  /// </summary>
  Font inputFont=new Font("Arial",7.5f);
  internal string Temperature{get;set;}
  internal string TemperatureUnit{get;set;}
  public event EventHandler HistoryChanged;
  public int HistorySeconds{
   // Item i holds i+1 seconds, so the index maps straight to seconds. The setter clamps to 1..30,
   // so 45 selects 30 s.
   get{return historyChoice.SelectedIndex+1;}
   set{historyChoice.SelectedIndex=Math.Max(1,Math.Min(30,value))-1;}
  }
  public bool NightMode{
   get{return night;}
   set{night=value;Invalidate();}
  }
   public int SampleCount{get{return history.Count;}}
   public SsbMonitor(){
    Temperature="--";TemperatureUnit="°C";
    SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    BackColor=Color.Black;
    AccessibleName="SSB Transmission Monitor";
    historyChoice=new ComboBox{Name="ssbHistoryChoice",Font=inputFont,
        DropDownStyle=ComboBoxStyle.DropDownList,DrawMode=DrawMode.OwnerDrawFixed,FlatStyle=FlatStyle.Flat,
        BackColor=Color.FromArgb(8,22,28),ForeColor=DisplayPalette.Caption(false),AccessibleName="SSB history duration"};
    // Paints item backgrounds in the day or night palette, reading night at draw time.
    historyChoice.DrawItem+=(sender,e)=>{
     bool selected=(e.State&DrawItemState.Selected)!=0;
     using(Brush brush=new SolidBrush(night
      ? (selected?Color.FromArgb(40,9,8):Color.FromArgb(18,3,2))
      : (selected?Color.FromArgb(16,46,55):Color.FromArgb(8,22,28))))
      e.Graphics.FillRectangle(brush,e.Bounds);
     if(e.Index>=0)TextRenderer.DrawText(e.Graphics,historyChoice.Items[e.Index].ToString(),
      inputFont,new Rectangle(e.Bounds.X+3,e.Bounds.Y,Math.Max(1,e.Bounds.Width-6),e.Bounds.Height),
      DisplayPalette.Caption(night),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
    };
    for(int i=1;i<=30;i++) historyChoice.Items.Add(i+" s");
    // Index 4 is the 5 s default.
    historyChoice.SelectedIndex=4;
    historyChoice.SelectedIndexChanged+=(sender,e)=>{Invalidate();if(HistoryChanged!=null)HistoryChanged(this,EventArgs.Empty);};
    Controls.Add(historyChoice);
    LayoutInputs();
  }
  internal void LayoutInputs(){
   // Returns early if the combo box has not been created yet.
   if(historyChoice==null)return;
   // The scale is the smaller of the width and height ratios to a 760×150 base, never below 0.35.
   // At 380×150 it is 0.5, giving font size 6 (3.75 clamped up) and combo width 44 (30 clamped
   // up).
   float scale=Math.Max(0.35f,Math.Min(Width/760f,Height/150f));
   float inputSize=Math.Max(6f,Math.Min(10f,7.5f*scale));
   // A new font is created only when the size changes by more than 0.01, and the old one is
   // disposed after the combo box has switched to the new one.
   if(Math.Abs(inputFont.Size-inputSize)>0.01f){Font old=inputFont;inputFont=new Font("Arial",inputSize);historyChoice.Font=inputFont;old.Dispose();} else historyChoice.Font=inputFont;
   historyChoice.ItemHeight=Math.Max(12,inputFont.Height+4);int comboWidth=Math.Max(44,Math.Min(76,(int)Math.Round(60f*scale)));
   // Pinned to the top-right corner, 2 px from the right edge and 1 px from the top.
   historyChoice.Bounds=new Rectangle(Math.Max(0,Width-comboWidth-2),1,comboWidth,historyChoice.PreferredHeight);
  }
  protected override void OnResize(EventArgs e){base.OnResize(e);LayoutInputs();}
  /// <summary>
  /// Clears samples and reading text, so NO DATA shows until the next valid Advance.
  /// </summary>
  public void ResetHistory(){history.Clear();available=false;forward=reflected="--";Invalidate();}
  public void Advance(double seconds,double watts,double reflectedWatts,bool valid,
   string shown,string reflectedShown,bool isDemo,bool repaint){
   // An invalid sample is still appended with its flag, so the graphs break their curve there.
   now=seconds;available=valid;forward=valid?shown:"--";reflected=valid?reflectedShown:"--";demo=isDemo;
   history.Add(seconds,watts,reflectedWatts,valid);
   // repaint lets a caller append several samples and redraw only once.
   if(repaint)Invalidate();
  }
  protected override void Dispose(bool disposing){
   if(disposing)inputFont.Dispose();
   base.Dispose(disposing);
  }
  protected override void OnPaint(PaintEventArgs e){
   base.OnPaint(e);if(Width<30||Height<35)return;
   Graphics graphics=e.Graphics;graphics.SmoothingMode=SmoothingMode.AntiAlias;graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
   float scale=Math.Max(0.35f,Math.Min(Width/760f,Height/150f));
   using(Font caption=MonitorArt.Font(11f*scale,FontStyle.Regular),title=MonitorArt.Font(12f*scale,FontStyle.Bold)){
    Color cyan=MonitorArt.Cyan(night),amber=MonitorArt.Amber(night),silver=MonitorArt.Silver(night);
    // Recolored on every paint so a night-mode change reaches the combo box as well.
    historyChoice.BackColor=night?Color.FromArgb(18,3,2):Color.FromArgb(8,22,28);
    historyChoice.ForeColor=silver;
    float rowHeight=Math.Max(historyChoice.Height+2,22f*scale);
    using(Brush live=new SolidBrush(available?DisplayPalette.Reading(night):silver)) graphics.FillEllipse(live,8f,rowHeight/2f-3,6,6);
    MonitorArt.Text(graphics,available?"LIVE RF":"WAITING",caption,available?cyan:silver,new RectangleF(20,0,100,rowHeight),StringAlignment.Near);
    float historyWidth=graphics.MeasureString("HISTORY",caption).Width+6;
    MonitorArt.Text(graphics,"HISTORY",caption,silver,new RectangleF(historyChoice.Left-historyWidth-5,0,historyWidth,rowHeight),StringAlignment.Far);
    float footerHeight=Math.Max(10f,16f*scale),gap=Math.Max(2f,5f*scale);
    // The readings strip aims for 42×scale (at least 18) but shrinks to what is left after the
    // header, footer and margins, never below 14.
    float meterHeight=Math.Min(Math.Max(18f,42f*scale),Math.Max(14f,Height-rowHeight-footerHeight-gap-12f));
    if(meterHeight>0)MonitorArt.Readings(graphics,new RectangleF(0,rowHeight,Width,meterHeight),night,forward,reflected,
     available?Temperature:"--",TemperatureUnit,"Temp");
    float top=rowHeight+meterHeight+2;
    // labelWidth is the left margin for value labels. footerTop is the height shared by both
    // graphs, split 63% to forward and 37% to reflected.
    float labelWidth=Width<500?26:40*scale,footerTop=Math.Max(6,Height-top-footerHeight-gap);
    RectangleF forwardRectangle=new RectangleF(labelWidth,top,Math.Max(10,Width-labelWidth-5),footerTop*.63f);
    RectangleF reflectedRectangle=new RectangleF(labelWidth,forwardRectangle.Bottom+gap,forwardRectangle.Width,Math.Max(5,footerTop*.37f));
    PowerSample[] data=history.Window(now,HistorySeconds);
    // Forward is scaled to 1650 W and reflected to 125 W; larger values are drawn at the top edge.
    RectangleF forwardBox=DrawGraph(graphics,forwardRectangle,data,false,1650,cyan,caption,silver);
    RectangleF reflectedBox=DrawGraph(graphics,reflectedRectangle,data,true,125,amber,caption,silver);
    for(int i=0;i<=5;i++){
     float x=reflectedBox.Left+reflectedBox.Width*i/5;
     // Six labels span the reflected graph: with 5 s history they read -5s, -4s, -3s, -2s, -1s and
     // NOW. Invariant culture keeps the decimal point, e.g. -2.4s at i=1 for 3 s history.
     string label=i==5?"NOW":"-"+(HistorySeconds*(1-i/5.0)).ToString("0.#",
      System.Globalization.CultureInfo.InvariantCulture)+"s";
     float width=Math.Max(30,graphics.MeasureString(label,caption).Width+4);
     RectangleF laneBounds=new RectangleF(x-width/2,reflectedBox.Bottom,width,footerHeight);
     // NOW is right-aligned inside the box instead of centred on its edge.
     if(i==5)laneBounds.X=reflectedBox.Right-width;
     MonitorArt.Text(graphics,label,caption,silver,laneBounds,
      i==5?StringAlignment.Far:StringAlignment.Center);
    }
    double summaryPeak,summaryAverage;
    // The summary needs successful statistics and a forward box over 35 px. The dashed line sits
    // at average/1650 of the height, so 825 W is drawn halfway up.
    if(TransmissionHistory.Statistics(data,now-HistorySeconds,now,out summaryPeak,out summaryAverage) && forwardBox.Height>35){
     float markY=forwardBox.Bottom-(float)(Math.Min(1d,summaryAverage/1650d))*forwardBox.Height;
     using(Pen pen=new Pen(Color.FromArgb(150,cyan),1)){pen.DashStyle=DashStyle.Dash;
      graphics.DrawLine(pen,forwardBox.Left,markY,forwardBox.Right,markY);}
     string summary="Peak "+summaryPeak.ToString("0")+" W   |   Average "+summaryAverage.ToString("0")+" W";
     MonitorArt.Text(graphics,summary,caption,cyan,
      new RectangleF(forwardRectangle.Left+forwardRectangle.Width*.35f,forwardRectangle.Top,forwardRectangle.Width*.64f,Math.Max(11f,14f*scale)),StringAlignment.Far);
    }
    // NO DATA is drawn only if the rectangle fits the title font; otherwise a demo tag may appear
    // on wide controls.
    if(!available&&forwardRectangle.Height>=title.GetHeight(graphics))
     MonitorArt.Text(graphics,"NO DATA",title,silver,forwardRectangle,StringAlignment.Center);
    else if(demo&&Width>600){
     MonitorArt.Text(graphics,"DEMO",caption,night?silver:Color.Gold,
      new RectangleF(forwardRectangle.Right-graphics.MeasureString("DEMO",caption).Width-6,
       reflectedRectangle.Top,graphics.MeasureString("DEMO",caption).Width+6,Math.Max(12f,caption.GetHeight(graphics)+2)),StringAlignment.Far);
    }
   }
  }
  RectangleF DrawGraph(Graphics g,RectangleF r,PowerSample[] data,bool reflectedPlot,double maximum,Color color,Font font,Color silver){
   // Height is kept at 2 px or more, and the adjusted rectangle is returned so callers place axis
   // labels and the average line against what was drawn.
   r=new RectangleF(r.X,r.Y,r.Width,Math.Max(2f,r.Height));
   using(Pen grid=new Pen(night?Color.FromArgb(49,16,13):Color.FromArgb(18,44,53))){
    for(int i=0;i<=10;i++){float x=r.Left+r.Width*i/10f;g.DrawLine(grid,x,r.Top,x,r.Bottom);}
    foreach(int value in reflectedPlot?new[]{0,25,50,125}:new[]{0,500,1000,1500}){
     // Value gridlines thin out with height: none under 22 px and only zero and the top value
     // under 50 px. Under 90 px the forward 500/1000 lines and the reflected 25 line are dropped.
     if(r.Height<22 || (r.Height<50&&value!=0&&value!=(reflectedPlot?125:1500)) || (r.Height<90&&(value==500||value==1000||value==25))) continue;
     float y=r.Bottom-r.Height*value/(float)maximum;
     g.DrawLine(grid,r.Left,y,r.Right,y);
     float labelHeight=Math.Max(14,font.GetHeight(g)+2);
     // Labels sit in the left margin, drawn before the clip below is set.
     MonitorArt.Text(g,value.ToString(),font,silver,new RectangleF(0,y-labelHeight/2,r.Left-4,labelHeight),StringAlignment.Far);
    }
    g.DrawRectangle(grid,r.X,r.Y,r.Width,r.Height);
   }
   List<PointF> points=new List<PointF>();
   // Turns the collected points into one segment: a gradient area down to the bottom edge, then a
   // wide faint glow and a thin line. Fewer than two points draw nothing but are still cleared.
   Action flushCurve=()=>{
    if(points.Count>=2){
     PointF[] curve=points.ToArray();
     PointF[] fill=new PointF[curve.Length+2];Array.Copy(curve,fill,curve.Length);
     fill[fill.Length-2]=new PointF(curve[curve.Length-1].X,r.Bottom);fill[fill.Length-1]=new PointF(curve[0].X,r.Bottom);
     using(LinearGradientBrush brush=new LinearGradientBrush(r,Color.FromArgb(95,color),Color.FromArgb(3,color),LinearGradientMode.Vertical)) g.FillPolygon(brush,fill);
     using(Pen glow=new Pen(Color.FromArgb(30,color),4))
     using(Pen pen=new Pen(color,1.4f)){g.DrawLines(glow,curve);g.DrawLines(pen,curve);}
    }
    points.Clear();
   };
   // Clips the traces to the box. The finally restores the prior state, so later drawing such as
   // the time labels is not clipped.
   GraphicsState saved=g.Save();g.SetClip(r);
   try{
   double previousTime=double.NaN;
   for(int index=0;index<data.Length;index++){
    PowerSample sample=data[index];
    // A new segment starts at each invalid sample and after any gap over 0.25 s, so missing data
    // shows as a break rather than a straight bridge.
    if(!sample.Valid||(!double.IsNaN(previousTime)&&sample.Time-previousTime>0.25)) flushCurve();
    previousTime=sample.Time;
    if(!sample.Valid)continue;
    // Between valid samples at most 0.25 s apart, points are added about every 2 px, up to 5 per
    // interval. For example, 0.1 s at 5 s history across 500 px is 10 px, which gives 5 segments
    // and 4 inserted points.
    if(index>0&&data[index-1].Valid&&sample.Time-data[index-1].Time<=0.25){
     double pixels=(sample.Time-data[index-1].Time)/HistorySeconds*r.Width;
     int segments=Math.Max(1,Math.Min(6,(int)(pixels/2)));
     for(int step=1;step<segments;step++){
      double fraction=(double)step/segments;double time=data[index-1].Time+(sample.Time-data[index-1].Time)*fraction;
      double value=Smoothed(data,index-1,fraction,reflectedPlot);
      points.Add(new PointF(r.Left+(float)((time-(now-HistorySeconds))/HistorySeconds)*r.Width,
       r.Bottom-(float)Math.Min(1d,value/maximum)*r.Height));
     }
    }
    // Maps now minus HistorySeconds to the left edge and now to the right edge.
    float x=r.Left+(float)((sample.Time-(now-HistorySeconds))/HistorySeconds)*r.Width;
    double watts=reflectedPlot?sample.Reflected:sample.Forward;
    points.Add(new PointF(x,r.Bottom-(float)Math.Min(1d,watts/maximum)*r.Height));
   }
   flushCurve();
   // The dashed line at the right edge marks the present moment.
   using(Pen line=new Pen(Color.FromArgb(120,silver),1)){line.DashStyle=DashStyle.Dash;g.DrawLine(line,r.Right-1,r.Top,r.Right-1,r.Bottom);}
   }finally{
    g.Restore(saved);
   }
   return r;
  }
  static double Value(PowerSample value,bool reflected){return reflected?value.Reflected:value.Forward;}
  /// <summary>
  /// Harmonic mean of two neighbouring slopes when they share a sign, otherwise 0; slopes 2 and 6
  /// give 3. A zero tangent at a peak or dip keeps the curve from overshooting it.
  /// </summary>
  static double Slope(double before,double after){return before*after<=0?0:2*before*after/(before+after);}
  /// <summary>
  /// Cubic Hermite value at fraction x between data[index] and data[index+1]. The caller only
  /// passes an index whose next sample exists.
  /// </summary>
  static double Smoothed(PowerSample[] data,int index,double x,bool reflected){
   PowerSample first=data[index],second=data[index+1];
   double firstValue=Value(first,reflected),secondValue=Value(second,reflected),spacing=second.Time-first.Time;
   // Coincident times cannot be interpolated, so the later value is used.
   if(spacing<=0)return secondValue;
   double segment=(secondValue-firstValue)/spacing;
   double startSlope=segment,endSlope=segment;
   // A tangent blends in the neighbouring interval only when that neighbour is valid and within
   // 0.25 s, matching DrawGraph's break rule.
   if(index>0&&data[index-1].Valid&&first.Time-data[index-1].Time<=.25)
    startSlope=Slope((firstValue-Value(data[index-1],reflected))/(first.Time-data[index-1].Time),segment);
   if(index+2<data.Length&&data[index+2].Valid&&data[index+2].Time-second.Time<=.25)
    endSlope=Slope(segment,(Value(data[index+2],reflected)-secondValue)/(data[index+2].Time-second.Time));
   double x2=x*x,x3=x2*x;
   double value=(2*x3-3*x2+1)*firstValue+(x3-2*x2+x)*spacing*startSlope+(-2*x3+3*x2)*secondValue+(x3-x2)*spacing*endSlope;
   // Clamps the result between the two endpoint values, so an inserted point never leaves their
   // range.
   return Math.Max(Math.Min(firstValue,secondValue),Math.Min(Math.Max(firstValue,secondValue),value));
  }
 }
}
