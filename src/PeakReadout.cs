using System;
using System.Collections.Generic;

namespace JalneNo {
/// <summary>Latches a maximum reading for 1.5 seconds.  A new value replaces the
/// latched value only when it is at least as high or the hold period has ended.</summary>
internal sealed class PeakReadout {
 public const double HoldSeconds=1.5;
 double held,releaseAt;bool initialized;
 public double Sample(double value,double seconds){
  value=Math.Max(0,value);
  // A reading that is equal or higher restarts the hold. A lower reading is ignored until
  // releaseAt. For example, 80 held at t=10 and then 50 at t=11 still returns 80.
  if(!initialized||value>=held||seconds>=releaseAt){held=value;releaseAt=seconds+HoldSeconds;initialized=true;}
  return held;
 }
 public void Reset(){initialized=false;held=releaseAt=0;}
}

/// <summary>Exponential average of current drawn during transmit, with a
/// 0.6-second time constant.</summary>
internal sealed class CurrentAverage {
 const double TimeConstant=0.6;double average,previousInput,previousTime;bool initialized;
 public double Sample(double amperes,double seconds){
  if(!initialized){initialized=true;previousTime=seconds;}
  // If time runs backwards, elapsed is taken as zero and the average stays put. On the first
  // sample the average stays 0.
  double elapsed=Math.Max(0,seconds-previousTime);
  // The previous input is applied over the elapsed interval.
  average+=(previousInput-average)*(1.0-Math.Exp(-elapsed/TimeConstant));
  previousTime=seconds;previousInput=Math.Max(0,amperes);
  return average;
 }
 public void Reset(){average=previousInput=previousTime=0;initialized=false;}
}

/// <summary>One forward and reflected power reading at a time in seconds.</summary>
internal struct PowerSample{public double Time,Forward,Reflected;public bool Valid;}

/// <summary>Rolling history of forward and reflected power samples.</summary>
internal sealed class TransmissionHistory {
 /// <summary>
 /// Ring buffer; after 2048 samples the oldest is overwritten.
 /// </summary>
 readonly PowerSample[] samples=new PowerSample[2048];int head,count;double next;
 public int Count{get{return count;}} public void Clear(){head=count=0;next=0;}
 public void Add(double time,double forward,double reflected,bool valid){
  // A timestamp earlier than the newest sample restarts the history.
  if(count>0&&time<samples[(head-1+samples.Length)%samples.Length].Time)Clear();
  // Samples closer than 25 ms are dropped, so the buffer spans at least 51.2 s.
  if(time<next)return;
  samples[head]=new PowerSample{Time=time,Forward=Safe(forward),Reflected=Safe(reflected),Valid=valid};
  head=(head+1)%samples.Length;count=Math.Min(count+1,samples.Length);next=time+0.025;
 }
 static double Safe(double value){return double.IsNaN(value)||double.IsInfinity(value)?0:Math.Max(0,value);}
 public PowerSample[] Window(double now,double duration){
  List<PowerSample> result=new List<PowerSample>();int start=(head-count+samples.Length)%samples.Length;
  // The last sample before the window is kept so the window's start can be interpolated.
  for(int i=0;i<count;i++){PowerSample s=samples[(start+i)%samples.Length];if(s.Time<now-duration){if(i+1<count&&samples[(start+i+1)%samples.Length].Time>=now-duration)result.Add(s);} else if(s.Time<=now)result.Add(s);}
  return result.ToArray();
 }
 public static bool Statistics(PowerSample[] values,double start,double end,out double peak,out double average){
  peak=average=0;double area=0,weighted=0;
  for(int i=0;i<values.Length;i++)if(values[i].Valid&&values[i].Time>=start&&values[i].Time<=end)peak=Math.Max(peak,values[i].Forward);
  for(int i=1;i<values.Length;i++){
   // Spans over 0.25 s or with an invalid end are not bridged.
   PowerSample a=values[i-1],b=values[i];double interval=b.Time-a.Time;if(!a.Valid||!b.Valid||interval<=0||interval>.25)continue;
   double lo=Math.Max(start,a.Time),hi=Math.Min(end,b.Time);if(hi<=lo)continue;
   // Interpolates at clipped edges. For example, 100 W at 0 and 200 W at 0.1 with start 0.05 give
   // 150 W.
   double va=a.Forward+(b.Forward-a.Forward)*(lo-a.Time)/interval,vb=a.Forward+(b.Forward-a.Forward)*(hi-a.Time)/interval;
   area+=(va+vb)*.5*(hi-lo);weighted+=(hi-lo);peak=Math.Max(peak,Math.Max(va,vb));
  }
  // Returns false when no usable span overlaps the range.
  if(weighted<=0)return false;average=area/weighted;return true;
 }
}
}
