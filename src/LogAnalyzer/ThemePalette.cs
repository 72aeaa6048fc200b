/*
 * Swaps the application's shared colors between six fixed palettes; Set overwrites the public
 * static fields that callers read, and the initial field values match the fallback palette.
 */
namespace MivoRa;
internal static class ThemePalette{
 public static void Set(int index){
  // Unpacks a 0xRRGGBB integer into its three bytes; for example, 0x60A5FA gives (96,165,250).
  static Color C(int v)=>Color.FromArgb((v>>16)&255,(v>>8)&255,v&255);
  // Indexes 1 to 5 pick a palette, and any other index falls back to the default.
  var values=index switch{
   1=>new[]{0x120F20,0x241D39,0xBA93FF,0x7145B0,0x49346D,0x654891,0x302443,0x362B50,0x2C2342,0x0F0B19,0x70D8D2},
   2=>new[]{0x0B1919,0x17302D,0x7FE0AE,0x277E69,0x24564C,0x337D6B,0x1C3D38,0x254A43,0x1C3935,0x081715,0xC6E98A},
   3=>new[]{0x17191D,0x292C32,0xF08080,0xA63E4B,0x57373C,0x76464D,0x353238,0x40363B,0x333239,0x111317,0xE3B0A4},
   4=>new[]{0x071A20,0x102D32,0x5CE8C5,0x187F86,0x18535E,0x267A79,0x133A45,0x214953,0x163B46,0x07171E,0xC68EFF},
   5=>new[]{0x100C24,0x211B3B,0xF86DDE,0x6846CD,0x43337C,0x694DA9,0x2B2450,0x372B61,0x2A224D,0x100D20,0x66F5E5},
   _=>new[]{0x0B1220,0x162235,0x60A5FA,0x1F5C97,0x224267,0x2F5B8E,0x192B41,0x203149,0x1B293D,0x0D192B,0x62D4A4}};
  // Array position fixes the role, so every palette lists its 11 colors in this order.
  Background=C(values[0]);Surface=C(values[1]);Accent=C(values[2]);Strong=C(values[3]);Button=C(values[4]);Hover=C(values[5]);Field=C(values[6]);Header=C(values[7]);Alternate=C(values[8]);Track=C(values[9]);ChartRequests=C(values[10]);
 }
 /// <summary>
 /// These equal the default palette, so reading them before any Set call is consistent.
 /// </summary>
 public static Color Background=Color.FromArgb(11,18,32),Surface=Color.FromArgb(22,34,53),Accent=Color.FromArgb(96,165,250),Strong=Color.FromArgb(31,92,151),Button=Color.FromArgb(34,66,103),Hover=Color.FromArgb(47,91,142),Field=Color.FromArgb(25,43,65),Header=Color.FromArgb(32,49,73),Alternate=Color.FromArgb(27,41,61),Track=Color.FromArgb(13,25,43),ChartRequests=Color.FromArgb(98,212,164);
}
