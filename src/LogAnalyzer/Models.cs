/*
 * Plain data holders: Entry carries one log record's text fields, which start empty rather than
 * null, plus numeric status, bytes and time and two flags, while GeoLocation carries place names.
 */
namespace MivoRa;
internal sealed class Entry{
 public string Hash{get;set;}="";public string Day{get;set;}="";public string Ip{get;set;}="";public string Path{get;set;}="";public string Method{get;set;}="";public string Agent{get;set;}="";public string Ref{get;set;}="";
 public int Status{get;set;}public long Bytes{get;set;}public long Time{get;set;}public bool Bot{get;set;}public bool Scan{get;set;}
}
internal sealed class GeoLocation{
 public string Country{get;set;}="";public string Region{get;set;}="";public string City{get;set;}="";
 /// <summary>
 /// Coordinates are nullable, so a location can keep its names while having no coordinates.
 /// </summary>
 public double? Latitude{get;set;}public double? Longitude{get;set;}
}
