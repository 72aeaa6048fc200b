/*
 * Two double-buffered surfaces share a vertical gradient from the theme colors. The workspace
 * panel paints its whole background from Background to Track. The tile fills its client area from
 * Header to Surface, draws a faint accent border, and centers a title over a value.
 */
using System.Drawing.Drawing2D;
namespace MivoRa;
internal sealed class GradientWorkspace:TableLayoutPanel{
 public GradientWorkspace(){
  SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
 }
 protected override void OnPaintBackground(PaintEventArgs e){
  // A gradient brush can't be built on an empty rectangle, so a zero-size panel paints nothing.
  if(Width<=0||Height<=0)return;
  using var br=new LinearGradientBrush(ClientRectangle,ThemePalette.Background,ThemePalette.Track,LinearGradientMode.Vertical);
  e.Graphics.FillRectangle(br,ClientRectangle);
 }
}
internal sealed class GradientTile:Control{
 public GradientTile(){
  SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
 }
 public string TitleText{get;set;}="";
 public string ValueText{get;set;}="";
 public bool AccentValue{get;set;}
 protected override void OnPaint(PaintEventArgs e){
  var r=ClientRectangle;
  // A tile 2 pixels or less across has no room for the border and the inset text, so nothing is
  // painted.
  if(r.Width<=2||r.Height<=2)return;
  var g=e.Graphics;
  g.SmoothingMode=SmoothingMode.AntiAlias;
  using(var br=new LinearGradientBrush(r,ThemePalette.Header,ThemePalette.Surface,LinearGradientMode.Vertical))
   g.FillRectangle(br,r);
  using(var pen=new Pen(Color.FromArgb(90,ThemePalette.Accent)))
   g.DrawRectangle(pen,0,0,r.Width-1,r.Height-1);
  // The title takes the top two fifths. At 100 pixels high, half is 40, so the title box spans 4
  // to 40 and the value box spans 40 to 94.
  var half=r.Height*2/5;
  using var titleFont=new Font("Segoe UI",10);
  // An accented value uses the smaller 13-point size, in the accent color.
  using var valueFont=new Font("Segoe UI",AccentValue?13:18,FontStyle.Bold);
  const TextFormatFlags flags=TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis;
  TextRenderer.DrawText(g,TitleText,titleFont,new Rectangle(4,4,r.Width-8,half-4),Color.FromArgb(166,188,216),flags);
  TextRenderer.DrawText(g,ValueText,valueFont,new Rectangle(4,half,r.Width-8,r.Height-half-6),AccentValue?ThemePalette.Accent:Color.White,flags);
 }
}
