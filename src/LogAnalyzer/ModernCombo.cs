/*
 * A flat, owner-drawn drop-down list in the theme colors. ReplaceItems relabels the choices while
 * keeping the index and suppressing the change event. The opened list is at least as wide as the
 * box.
 */
namespace MivoRa;
internal sealed class ModernCombo:ComboBox{
 bool replacing;
 public ModernCombo(){
  DropDownStyle=ComboBoxStyle.DropDownList;
  DrawMode=DrawMode.OwnerDrawFixed;
  FlatStyle=FlatStyle.Flat;
  ItemHeight=24;
  ApplyTheme();
 }
 public int PopupMinimumWidth{get;set;}
 public void ApplyTheme(){
  BackColor=ThemePalette.Field;
  ForeColor=Color.White;
  Invalidate();
 }
 // Swaps the labels of the same choices (another language) without a change of selection.
 public void ReplaceItems(string[] items){
  var index=SelectedIndex;
  replacing=true;
  BeginUpdate();
  Items.Clear();
  Items.AddRange(items);
  // The index is clamped to the new list: 5 with three items becomes 2, and an empty list gives
  // -1.
  SelectedIndex=Math.Min(index,items.Length-1);
  EndUpdate();
  replacing=false;
 }
 protected override void OnSelectedIndexChanged(EventArgs e){
  // This keeps a relabel from reaching SelectedIndexChanged handlers as if the user had picked
  // something.
  if(!replacing)base.OnSelectedIndexChanged(e);
 }
 protected override void OnDropDown(EventArgs e){
  DropDownWidth=Math.Max(Width,PopupMinimumWidth);
  base.OnDropDown(e);
 }
 protected override void OnDrawItem(DrawItemEventArgs e){
  if(e.Index<0)return;
  // The closed field also reports Selected. Excluding ComboBoxEdit keeps the field in the field
  // color.
  var selected=(e.State&DrawItemState.Selected)!=0&&(e.State&DrawItemState.ComboBoxEdit)==0;
  using(var br=new SolidBrush(selected?ThemePalette.Strong:ThemePalette.Field))
   e.Graphics.FillRectangle(br,e.Bounds);
  TextRenderer.DrawText(e.Graphics,Items[e.Index].ToString(),Font,e.Bounds,Color.White,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis);
 }
}
