/*
 * Two flat buttons paint themselves: each fills its client area with a vertical gradient made from
 * one theme colour and draws centred single-line text over it. Mouse enter and leave set a hovered
 * flag and invalidate, so the next paint uses the hover gradient.
 */
using System.Drawing.Drawing2D;
namespace MivoRa;
internal sealed class GradientClearButton:Button{
 bool hovered;
 public GradientClearButton(){
  // UserPaint with double buffering sends all drawing through OnPaint without flicker, and the
  // flat style with a zero border removes the default frame.
  SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint,true);
  FlatStyle=FlatStyle.Flat;
  FlatAppearance.BorderSize=0;
 }
 protected override void OnMouseEnter(EventArgs e){
  base.OnMouseEnter(e);
  hovered=true;
  Invalidate();
 }
 protected override void OnMouseLeave(EventArgs e){
  base.OnMouseLeave(e);
  hovered=false;
  Invalidate();
 }
 protected override void OnPaint(PaintEventArgs e){
  var g=e.Graphics;
  g.SmoothingMode=SmoothingMode.AntiAlias;
  var color=ThemePalette.ChartRequests;
  // On hover the top is lightened by 0.30 instead of 0.13 and the bottom darkened by 0.08 instead
  // of 0.24, so the whole face brightens.
  var light=ControlPaint.Light(color,hovered?.30f:.13f);
  var dark=ControlPaint.Dark(color,hovered?.08f:.24f);
  using(var br=new LinearGradientBrush(ClientRectangle,light,dark,LinearGradientMode.Vertical))
   g.FillRectangle(br,ClientRectangle);
  TextRenderer.DrawText(g,Text,Font,ClientRectangle,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis);
 }
}
internal sealed class GradientGeoButton:Button{
 bool hovered;
 public GradientGeoButton(){
  SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint,true);
  FlatStyle=FlatStyle.Flat;
  FlatAppearance.BorderSize=0;
  TextAlign=ContentAlignment.MiddleCenter;
 }
 protected override void OnMouseEnter(EventArgs e){
  base.OnMouseEnter(e);
  hovered=true;
  Invalidate();
 }
 protected override void OnMouseLeave(EventArgs e){
  base.OnMouseLeave(e);
  hovered=false;
  Invalidate();
 }
 protected override void OnPaint(PaintEventArgs e){
  // Returns before building the brush, since a gradient brush cannot be made from an empty
  // rectangle.
  if(ClientRectangle.Width<=0||ClientRectangle.Height<=0)return;
  var button=ThemePalette.Button;
  using var br=new LinearGradientBrush(ClientRectangle,
   ControlPaint.Light(button,hovered?.22f:.11f),
   ControlPaint.Dark(button,hovered?.08f:.14f),
   LinearGradientMode.Vertical);
  e.Graphics.FillRectangle(br,ClientRectangle);
  TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,
   Enabled?ForeColor:SystemColors.GrayText,
   TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis);
}
}
