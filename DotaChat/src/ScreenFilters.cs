using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace DotaChat {
internal sealed class StableImage:IDisposable {
byte[] previous;int width,height;
public Bitmap TextMask{get;private set;}
static byte[] CopyPixels(Bitmap image){
var data=image.LockBits(new Rectangle(Point.Empty,image.Size),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
try{var pixels=new byte[data.Stride*image.Height];Marshal.Copy(data.Scan0,pixels,0,pixels.Length);return pixels;}finally{image.UnlockBits(data);}
}
public void Seed(Bitmap image){previous=CopyPixels(image);width=image.Width;height=image.Height;}

// Builds the two masks sent to OCR by comparing this capture with the previous one. Chat text
// stays still while the game world behind it moves, so only stationary pixels can become text
// (black on white).
//   Luminance mask: stationary pixels whose brightest channel is at least 155 -> text.
//   Neutral mask (TextMask): stationary pixels whose channels are all at least 200 and within
//                            60 of each other -> text.
public Bitmap Prepare(Bitmap image){
var bounds=new Rectangle(0,0,image.Width,image.Height);
var current=CopyPixels(image);
// A diff is only meaningful when the previous frame was the same size; a resize gives no basis
// to call any pixel "stationary".
bool stationaryBasis=previous!=null&&width==image.Width&&height==image.Height;
width=image.Width;height=image.Height;
var luma=new byte[current.Length];
var neutral=new byte[current.Length];
for(int i=0;i<current.Length;i+=4){
int mx=Math.Max(current[i],Math.Max(current[i+1],current[i+2]));
// A channel may move by up to 22 and still count as stationary. Without a same-size previous
// frame, nothing is stationary, so the first capture and any resized capture give all-white masks.
bool stationary=stationaryBasis&&Math.Abs(current[i]-previous[i])<=22&&Math.Abs(current[i+1]-previous[i+1])<=22&&Math.Abs(current[i+2]-previous[i+2])<=22;
byte bright=stationary&&mx>=155?(byte)0:(byte)255;
luma[i]=luma[i+1]=luma[i+2]=bright;
luma[i+3]=255;
int mn=Math.Min(current[i],Math.Min(current[i+1],current[i+2]));
byte neutralBright=stationary&&mn>=200&&mx-mn<60?(byte)0:(byte)255;
neutral[i]=neutral[i+1]=neutral[i+2]=neutralBright;
neutral[i+3]=255;
}
previous=current;
// The previous TextMask is disposed here, so callers must not keep a reference to it across calls.
// The caller owns the returned bitmap.
if(TextMask!=null)TextMask.Dispose();
TextMask=ScaleMask(neutral,width,height,3);
using(var full=new Bitmap(width,height,PixelFormat.Format32bppArgb)){
var fd=full.LockBits(bounds,ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);Marshal.Copy(luma,0,fd.Scan0,luma.Length);full.UnlockBits(fd);
// The scale is capped at 2 and at the OCR engine's dimension limit. For example, an 800x300
// capture becomes 1600x600 when the limit allows a factor of 2.
double sc=Math.Min(2.0,(double)OcrEngine.MaxImageDimension/Math.Max(width,height));
var up=new Bitmap((int)(width*sc),(int)(height*sc));
using(var g=Graphics.FromImage(up)){g.InterpolationMode=InterpolationMode.NearestNeighbor;g.DrawImage(full,new Rectangle(0,0,up.Width,up.Height));}
return up;
}
}
// Scales a binary text mask for OCR. Nearest-neighbour on purpose: smoothing the sharp mask at
// the up-scale boundary blurs thin strokes and turns them grey, defeating the whole point of
// the mask. The factor never exceeds the OCR engine's limit.
static Bitmap ScaleMask(byte[] pixels,int width,int height,int factor){
using(var full=new Bitmap(width,height,PixelFormat.Format32bppArgb)){
var fd=full.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);Marshal.Copy(pixels,0,fd.Scan0,pixels.Length);full.UnlockBits(fd);
double sc=Math.Min(factor,(double)OcrEngine.MaxImageDimension/Math.Max(width,height));
var up=new Bitmap((int)(width*sc),(int)(height*sc));
using(var g=Graphics.FromImage(up)){g.InterpolationMode=InterpolationMode.NearestNeighbor;g.DrawImage(full,new Rectangle(Point.Empty,up.Size));}
return up;
}
}
public void Dispose(){previous=null;if(TextMask!=null){TextMask.Dispose();TextMask=null;}}
}
internal sealed class MessageFilter {
public bool RequireSender{get;set;}
readonly Dictionary<string,Candidate>pending=new Dictionary<string,Candidate>();
readonly Dictionary<string,DateTime>delivered=new Dictionary<string,DateTime>();
long frame;
public MessageFilter(){RequireSender=true;}
sealed class Candidate{public string Text;public int Hits;public long LastFrame;}
public static string MessageBody(string text){int c=text.IndexOf(':');string b=c>=0?text.Substring(c+1).Trim():text.Trim();return Regex.Replace(b,@"^(?:[чоОO0]\s*[»>)]\s*|[^\p{L}\p{N}]+)+","");}
// OCR reads the chat repeatedly, so a line is only delivered after it has been read the same way
// in two consecutive frames. Delivered lines stay blocked while the same reading keeps appearing
// and for a short grace window afterwards. Candidates not seen for more than three frames are
// dropped.
public List<string>NewLines(string text){return NewLines(text,DateTime.UtcNow);}
internal List<string>NewLines(string text,DateTime now){
frame++;
var found=new List<string>();var seenInFrame=new HashSet<string>();
foreach(string raw in text.Split('\n')){
string line=Regex.Replace(raw.Trim(),@"\s+"," ");
int separator=line.IndexOf(':');
// A sender is a colon at index 1 to 90 with at least one letter or digit before it.
if(RequireSender&&!(separator>=1&&separator<=90&&line.Substring(0,separator).Any(char.IsLetterOrDigit)))continue;
string msg=MessageBody(line);
if(msg.Length<3||msg.Length>350)continue;
int letters=msg.Count(char.IsLetter);
int cyr=Regex.Matches(msg,@"[А-Яа-яЁё]").Count;
// Take a 10-character body with 8 letters. It needs at least 5 letters in total and at least 6
// Cyrillic letters, since 8 × 0.65 = 5.2.
if(cyr<3||cyr<letters*0.65||letters<msg.Length*0.5)continue;
if(!Regex.IsMatch(msg,@"[А-Яа-яЁё]{3,}")||!Regex.IsMatch(msg,@"[аеёиоуыэюяАЕЁИОУЫЭЮЯ]"))continue;
// Case, spacing and punctuation are removed from the key so that small OCR variations still match.
string key=Regex.Replace(msg.ToLowerInvariant(),@"[^а-яёa-z0-9]","");
// A line repeated within one frame counts only once toward the hit count.
if(!seenInFrame.Add(key))continue;
Candidate candidate;
if(!pending.TryGetValue(key,out candidate)){candidate=new Candidate();pending[key]=candidate;}
// The hit count grows only if the key was also seen in the frame just before. Any gap resets it to
// 1, so delivery needs two back-to-back readings.
candidate.Hits=candidate.LastFrame==frame-1?candidate.Hits+1:1;
candidate.LastFrame=frame;candidate.Text=line;
DateTime deliveredAt;
if(delivered.TryGetValue(key,out deliveredAt)){
// Refreshing the timestamp keeps a line blocked for as long as it stays visible. Only a gap of 25
// seconds or more lets it through again, and even then it still needs two consecutive hits.
if((now-deliveredAt).TotalSeconds<25){delivered[key]=now;continue;}
delivered.Remove(key);}
if(candidate.Hits>=2){delivered[key]=now;found.Add(candidate.Text);}
}
// A candidate is dropped once its last sighting is more than three frames old.
foreach(var old in pending.Where(p=>p.Value.LastFrame<frame-3).Select(p=>p.Key).ToArray())pending.Remove(old);
// This purge runs after the loop, so keys refreshed in this frame are never removed.
foreach(var old in delivered.Where(p=>(now-p.Value).TotalSeconds>60).Select(p=>p.Key).ToArray())delivered.Remove(old);
return found;
}
}
}
