/*
 * Shows one docked child at a time. Setting SelectedIndex hides every child except the one at that
 * index and raises SelectedIndexChanged. A child added later starts visible only if it sits at the
 * current index.
 */
namespace MivoRa;
// Pages without tab headers: the navigation buttons choose the page.
internal sealed class FlatPages:Panel{
 int selectedIndex;
 public event EventHandler? SelectedIndexChanged;
 public ControlCollection TabPages=>Controls;
 public int SelectedIndex{
  get=>selectedIndex;
  set{
   selectedIndex=value;
   for(var i=0;i<Controls.Count;i++)Controls[i].Visible=i==value;
   SelectedIndexChanged?.Invoke(this,EventArgs.Empty);
  }
 }
 protected override void OnControlAdded(ControlEventArgs e){
  e.Control.Dock=DockStyle.Fill;
  e.Control.Visible=Controls.GetChildIndex(e.Control)==selectedIndex;
  base.OnControlAdded(e);
 }
}
