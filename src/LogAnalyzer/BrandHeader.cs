/*
 * Paints the title bar: an accent-colored bar on the left, then a two-part title with the first
 * word bold in the accent color and the rest regular in white. The whole bar is redrawn on every
 * resize.
 */
namespace MivoRa;
internal sealed class BrandHeader:Control{
 public BrandHeader(){
  SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
 }
 protected override void OnPaint(PaintEventArgs e){
  var g=e.Graphics;
  g.Clear(BackColor);
  using var mark=new SolidBrush(ThemePalette.Accent);
  g.FillRectangle(mark,22,Height/2-10,6,20);
  using var bold=new Font("Segoe UI",15,FontStyle.Bold);
  using var regular=new Font("Segoe UI",15);
  const TextFormatFlags flags=TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding;
  // The measured width plus 8 pixels sizes the first word's box and also sets where the second
  // part starts, so the gap between them stays fixed.
  var www=TextRenderer.MeasureText(g,"WWW",bold,Size,flags)+new Size(8,0);
  TextRenderer.DrawText(g,"WWW",bold,new Rectangle(38,0,www.Width,Height),ThemePalette.Accent,flags);
  TextRenderer.DrawText(g,"Log Analyzer",regular,new Rectangle(38+www.Width,0,Math.Max(0,Width-38-www.Width),Height),Color.White,flags);
 }
}
