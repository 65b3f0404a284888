/*
 * Turns audio samples into feature frames and compares them. KnfFbank runs a native 80-bin
 * filterbank over 400-sample windows with a 160-sample hop. SenseVoiceLfr stacks those frames into
 * flat vectors normalized per column. AcousticDtw reduces frame pairs to 13 coefficients and
 * scores two sequences with dynamic time warping.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace FreeVoice.Engine;
public static class KnfFbank{
 /// <summary>
 /// Compute reads the return value as the number of 80-float frames written, with capacity given in
 /// frames; a negative value means failure.
 /// </summary>
 [DllImport("freevoice_native",EntryPoint="freevoice_fbank80",CallingConvention=CallingConvention.Cdecl)] private static extern long ComputeNative(float[] samples,long count,[Out] float[] output,long capacity);
 [DllImport("freevoice_native",EntryPoint="freevoice_feature_contract",CallingConvention=CallingConvention.Cdecl)] private static extern int FeatureContractNative();
 /// <summary>
 /// The loader first tries the path in FREEVOICE_NATIVE_LIBRARY, then the file named for the
 /// platform in the application directory. Returning IntPtr.Zero lets the runtime fall back to its
 /// default search.
 /// </summary>
 static KnfFbank(){NativeLibrary.SetDllImportResolver(typeof(KnfFbank).Assembly,(name,_,_)=>{if(name!="freevoice_native")return IntPtr.Zero;var p=Environment.GetEnvironmentVariable("FREEVOICE_NATIVE_LIBRARY");if(!string.IsNullOrEmpty(p))return NativeLibrary.Load(p);var n=OperatingSystem.IsWindows()?"freevoice_native.dll":OperatingSystem.IsMacOS()?"libfreevoice_native.dylib":"libfreevoice_native.so";var f=Path.Combine(AppContext.BaseDirectory,n);return File.Exists(f)?NativeLibrary.Load(f):IntPtr.Zero;});} 
 internal static int FeatureContract=>FeatureContractNative();
 /// <summary>
 /// Calling this runs the static constructor, so the resolver is registered before any native call.
 /// </summary>
 internal static void Initialize(){} 
 /// <summary>
 /// Worked example: 16000 samples give (16000-400)/160+1 = 98 frames, and fewer than 400 samples
 /// give none. Each returned row is copied out of the flat buffer.
 /// </summary>
 public static float[][] Compute(float[] samples){if(samples.Any(v=>!float.IsFinite(v)))throw new ArgumentException("音频包含非有限采样");int count=samples.Length<400?0:(samples.Length-400)/160+1;if(count==0)return Array.Empty<float[]>();var flat=new float[checked(count*80)];long actual=ComputeNative(samples,samples.Length,flat,count);if(actual<0||actual>count)throw new InvalidOperationException("knf 特征失败");return Enumerable.Range(0,(int)actual).Select(i=>flat.AsSpan(i*80,80).ToArray()).ToArray();}
}
public sealed class SenseVoiceLfr
{ private float[] negMean,invStddev; public SenseVoiceLfr(float[] negMean,float[] invStddev,int windowSize=7,int windowShift=6){this.negMean=negMean;this.invStddev=invStddev;WindowSize=windowSize;WindowShift=windowShift;} public int WindowSize{get;} public int WindowShift{get;}
 /// <summary>
 /// Each output row stacks WindowSize frames centred on i*WindowShift, with out-of-range frames
 /// clamped to the ends, and applies (x+negMean)*invStddev to each column. Worked example: 10
 /// frames with window 7 and shift 6 give 2 rows; row 0 uses frames 0,0,0,0,1,2,3 and row 1 uses
 /// frames 3 to 9.
 /// </summary>
 public float[] Build(float[][] frames)
 {int w=WindowSize*80;if(negMean.Length!=w||invStddev.Length!=w)throw new InvalidDataException("CMVN维度无效");if(frames.Length==0)return Array.Empty<float>();int outCount=(frames.Length+WindowShift-1)/WindowShift;var result=new float[outCount*w];for(int i=0;i<outCount;i++)for(int k=0;k<WindowSize;k++)for(int j=0;j<80;j++){int src=Math.Clamp(i*WindowShift+k-(WindowSize-1)/2,0,frames.Length-1);int col=k*80+j;result[i*w+col]=(frames[src][j]+negMean[col])*invStddev[col];}return result;}
}
/// <summary>
/// Usable stays false for empty, ragged or non-finite rows, or for any row whose norm is 1e-6 or
/// less.
/// </summary>
public static class AcousticDtw
{public sealed class Sequence{public float[][] Rows{get;}public double[] Norms{get;}public int Dims{get;}public bool Usable{get;} public Sequence(float[][] rows){Rows=rows;Dims=rows.FirstOrDefault()?.Length??0;if(Dims==0||rows.Any(r=>r.Length!=Dims||r.Any(v=>!float.IsFinite(v))))Norms=Array.Empty<double>();else{Norms=rows.Select(r=>{float q=0;foreach(float v in r)q+=v*v;return Math.Sqrt(q);}).ToArray();Usable=Norms.All(n=>n>1e-6);}}}
 /// <summary>
 /// Cosine vectors k=1..13 over 80 bins, scaled by sqrt(2/80). The constant k=0 term is left out.
 /// </summary>
 private static readonly float[][] basis=Enumerable.Range(1,13).Select(k=>Enumerable.Range(0,80).Select(i=>(float)(Math.Sqrt(0.025)*Math.Cos(Math.PI*(i+.5)*k/80.0))).ToArray()).ToArray();
 public static double Distance(float[][] x,float[][] y,double abandonAbove=double.PositiveInfinity)=>Distance(new Sequence(x),new Sequence(y),abandonAbove);
 /// <summary>
 /// Each cell adds a cosine distance, clamped to 0..2, to the cheapest of the diagonal, up and left
 /// predecessors, using two rolling rows. The result is divided by the longer length. Because cell
 /// costs are never negative, a row whose smallest cell exceeds abandonAbove times that length can
 /// only grow, so the search stops early with infinity. Sequences whose lengths differ by more than
 /// a factor of two, or whose widths differ, also give infinity.
 /// </summary>
 public static double Distance(Sequence x,Sequence y,double abandonAbove=double.PositiveInfinity){int n=x.Rows.Length,m=y.Rows.Length;if(n==0||m==0||Math.Max(n,m)>2*Math.Min(n,m)||x.Dims!=y.Dims||!x.Usable||!y.Usable)return double.PositiveInfinity;double max=Math.Max(n,m),abandon=abandonAbove*max;var prev=Enumerable.Repeat(double.PositiveInfinity,m+1).ToArray();var cur=new double[m+1];prev[0]=0;for(int i=0;i<n;i++){cur[0]=double.PositiveInfinity;double best=double.PositiveInfinity;for(int j=0;j<m;j++){float dot=0;for(int k=0;k<x.Dims;k++)dot+=x.Rows[i][k]*y.Rows[j][k];double d=Math.Clamp(1-dot/(x.Norms[i]*y.Norms[j]),0,2)+Math.Min(prev[j],Math.Min(prev[j+1],cur[j]));cur[j+1]=d;best=Math.Min(best,d);}var t=prev;prev=cur;cur=t;if(best>abandon)return double.PositiveInfinity;}return prev[m]/max;}
 /// <summary>
 /// Averages two frames, removes their mean, projects onto the 13 basis vectors and normalizes the
 /// result to unit length. Returns null for a wrong width, non-finite values or a near-zero
 /// projection.
 /// </summary>
 private static float[]? Row(float[][] bank,int i,int next)
 {if(bank[i].Length!=80||bank[next].Length!=80)return null;float[] row=new float[80];float mean=0;for(int k=0;k<80;k++){row[k]=(bank[i][k]+bank[next][k])*.5f;mean+=row[k];}mean/=80;if(row.Any(v=>!float.IsFinite(v)))return null;float[] y=new float[13];float n=0;for(int b=0;b<13;b++){float q=0;for(int k=0;k<80;k++)q+=(row[k]-mean)*basis[b][k];y[b]=q;n+=q*q;}n=MathF.Sqrt(n);if(n<=1e-6)return null;for(int b=0;b<13;b++)y[b]/=n;return y;}
 public static float[][] Features(float[][] bank,int lower=0,int? upper=null)=>new FrameTable(bank).Features(lower,upper??bank.Length);
 /// <summary>
 /// Frames are paired in steps of two, and the last odd frame pairs with itself. Rows that Row
 /// rejects are dropped, so the output can be shorter than half the range. Results are cached by
 /// pair, so repeated queries on one table reuse them.
 /// </summary>
 public sealed class FrameTable{private float[][] frames;private readonly Dictionary<(int lower,int upper),float[]?> cache=new();public FrameTable(float[][] bank){frames=bank;} public float[][] Features(int lower,int upper){lower=Math.Max(0,lower);upper=Math.Min(frames.Length,upper);var values=new List<float[]>();for(int i=lower;i<upper;i+=2){int next=Math.Min(i+1,upper-1);if(!cache.TryGetValue((i,next),out var y)){y=Row(frames,i,next);cache[(i,next)]=y;}if(y!=null)values.Add(y);}return values.ToArray();}}
}
