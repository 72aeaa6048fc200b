namespace MivoRa;
internal static class Program{
 // The arguments (--lang=en, /LANG=english) reach ReadUiSettings through Environment.GetCommandLineArgs.
 [STAThread]
 static void Main(){
  Application.EnableVisualStyles();
  Application.SetCompatibleTextRenderingDefault(false);
  Application.Run(new MainForm());
 }
}
