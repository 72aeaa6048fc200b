/*
 * Draws a vertical scroll bar and turns thumb drags, track clicks and wheel deltas into a Value
 * held within 0..Maximum. Every change goes through the Value setter, which clamps, repaints and
 * raises ValueChanged only when the number moves. Thumb derives the thumb's geometry from Value,
 * Maximum, LargeChange and Height, and a dragOffset of zero or more marks a drag in progress.
 */
namespace MivoRa;
internal sealed class ModernScrollBar:Control{
 int maximum,largeChange=1,value,dragOffset=-1,wheelRest;
 public ModernScrollBar(){
  SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
  Width=16;
 }
 public event EventHandler? ValueChanged;
 // The highest Value: the first line or row shown when the view is scrolled to its end.
 public int Maximum{get=>maximum;set{maximum=Math.Max(0,value);this.value=Math.Min(this.value,maximum);Invalidate();}}
 // How many lines or rows one page shows.
 public int LargeChange{get=>largeChange;set{largeChange=Math.Max(1,value);Invalidate();}}
 public int Value{
  get=>value;
  set{
   value=Math.Max(0,Math.Min(maximum,value));
   if(value==this.value)return;
   this.value=value;
   Invalidate();
   ValueChanged?.Invoke(this,EventArgs.Empty);
  }
 }
 // Deltas below one notch (120) add up until they make a whole line.
 public void ScrollByWheel(int delta){
  // With three lines per notch, a delta of -40 adds -120, so Value grows by one and the rest drops
  // back to 0; C#'s % keeps the remainder's sign for smaller deltas.
  wheelRest+=delta*SystemInformation.MouseWheelScrollLines;
  Value-=wheelRest/120;
  wheelRest%=120;
 }
 Rectangle Thumb(){
  var track=Height-4;
  var size=Math.Max(24,track*largeChange/Math.Max(1,maximum+largeChange));
  var top=maximum==0?0:(track-size)*value/maximum;
  return new Rectangle(3,2+top,Width-6,Math.Min(size,track));
 }
 protected override void OnMouseDown(MouseEventArgs e){
  base.OnMouseDown(e);
  if(e.Button!=MouseButtons.Left)return;
  var thumb=Thumb();
  if(thumb.Contains(3,e.Y)){dragOffset=e.Y-thumb.Top;Invalidate();}
  else Value+=e.Y<thumb.Top?-largeChange:largeChange;
 }
 protected override void OnMouseMove(MouseEventArgs e){
  base.OnMouseMove(e);
  if(dragOffset<0)return;
  var thumb=Thumb();
  var free=Height-4-thumb.Height;
  // This inverts Thumb's top formula: with 160 free pixels and Maximum 80, a thumb top at 82 gives
  // (82-2)*80/160 = 40.
  if(free>0)Value=(int)Math.Round((e.Y-dragOffset-2)*(double)maximum/free);
 }
 protected override void OnMouseUp(MouseEventArgs e){
  base.OnMouseUp(e);
  dragOffset=-1;
  Invalidate();
 }
 protected override void OnPaint(PaintEventArgs e){
  e.Graphics.Clear(ThemePalette.Track);
  using var br=new SolidBrush(dragOffset>=0?ThemePalette.Accent:ThemePalette.Hover);
  e.Graphics.FillRectangle(br,Thumb());
 }
}
