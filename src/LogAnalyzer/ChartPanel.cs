/*
 * Paints two bars per day, requests and views, over a four-step horizontal grid, with a legend
 * above the plot and day labels below it. SetDays swaps in the list and asks for a repaint.
 * OnPaint works out the scale, slot widths and label spacing from the current size on every paint,
 * so a resize needs only the redraw.
 */
using System.ComponentModel;
namespace MivoRa;
// The Chart page: requests and HTML views per day.
internal sealed class ChartPanel:Control{
 List<(string Day,int Requests,int Views)> days=[];
 public ChartPanel(){
  SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
 }
 [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
 public bool Polish{get;set;}=true;
 public void SetDays(List<(string Day,int Requests,int Views)> values){days=values;Invalidate();}
 protected override void OnPaint(PaintEventArgs e){
  var g=e.Graphics;
  g.Clear(ThemePalette.Surface);
  using var font=new Font("Segoe UI",9);
  using var text=new SolidBrush(Color.FromArgb(190,205,225));
  if(days.Count==0){
   using var big=new Font("Segoe UI",12);
   TextRenderer.DrawText(g,Polish?"Brak danych w wybranym okresie":"No data in the selected period",big,ClientRectangle,Color.FromArgb(190,205,225),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
   return;
  }
  // Margins leave 70 pixels on the left for grid labels, 44 at the top for the legend and 44 at
  // the bottom for day labels.
  var plot=Rectangle.FromLTRB(70,44,Width-24,Height-44);
  if(plot.Width<20||plot.Height<20)return;
  // Rounds the tallest bar up to a multiple of four so each grid step is a whole number: a peak of
  // 7 gives 8 with labels 0, 2, 4, 6, 8, and a peak of 8 stays 8.
  var max=(days.Max(d=>Math.Max(d.Requests,d.Views))+3)/4*4;// four grid steps of whole numbers
  using var grid=new Pen(Color.FromArgb(45,ThemePalette.Accent));
  for(var i=0;i<=4;i++){
   var y=plot.Bottom-plot.Height*i/4;
   g.DrawLine(grid,plot.Left,y,plot.Right,y);
   var label=(max*i/4).ToString("N0");
   g.DrawString(label,font,text,plot.Left-8-g.MeasureString(label,font).Width,y-8);
  }
  using var requests=new SolidBrush(ThemePalette.ChartRequests);
  using var views=new SolidBrush(ThemePalette.Accent);
  float slot=plot.Width/(float)days.Count,bar=Math.Max(1,slot*.38f);
  // Aims at one day label per 80 pixels: 30 days on a 400-pixel plot give ceil(30/5) = 6, so days
  // 0, 6, 12 and so on get a label.
  var labelEvery=(int)Math.Ceiling(days.Count/Math.Max(1f,plot.Width/80f));
  for(var i=0;i<days.Count;i++){
   float x=plot.Left+slot*i+slot*.1f;
   float h1=plot.Height*days[i].Requests/(float)max,h2=plot.Height*days[i].Views/(float)max;
   g.FillRectangle(requests,x,plot.Bottom-h1,bar,h1);
   g.FillRectangle(views,x+bar,plot.Bottom-h2,bar,h2);
   if(i%labelEvery==0)g.DrawString(days[i].Day,font,text,plot.Left+slot*i,plot.Bottom+6);
  }
  g.FillRectangle(requests,plot.Left,14,12,12);
  g.DrawString(Polish?"Żądania":"Requests",font,text,plot.Left+16,12);
  g.FillRectangle(views,plot.Left+110,14,12,12);
  g.DrawString(Polish?"Odsłony HTML":"HTML views",font,text,plot.Left+126,12);
 }
}
