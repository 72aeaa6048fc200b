namespace MivoRa;
// The mouse wheel goes to the pane's own ModernScrollBar instead of scrolling natively.
internal sealed class WheelRoutedListBox:ListBox{
 public event Action<int>? WheelRequested;
 protected override void WndProc(ref Message m){
  if(m.Msg==0x020A){WheelRequested?.Invoke((short)((long)m.WParam>>16));return;}
  base.WndProc(ref m);
 }
}
internal sealed class WheelRoutedTextBox:TextBox{
 public event Action<int>? WheelRequested;
 protected override void WndProc(ref Message m){
  if(m.Msg==0x020A){WheelRequested?.Invoke((short)((long)m.WParam>>16));return;}
  base.WndProc(ref m);
 }
}
