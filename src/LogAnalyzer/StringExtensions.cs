/*
 * Replaces every match under the given comparison and copies the text between matches. Scanning
 * resumes after each match, so inserted text is never rescanned.
 */
namespace MivoRa;
// net48 has no string.Replace with a StringComparison.
internal static class StringExtensions{
 public static string Replace(this string text,string oldValue,string newValue,StringComparison comparison){
  var result=new System.Text.StringBuilder();
  int start=0,found;
  while((found=text.IndexOf(oldValue,start,comparison))>=0){
   result.Append(text,start,found-start).Append(newValue);
   start=found+oldValue.Length;
  }
  return result.Append(text,start,text.Length-start).ToString();
 }
}
