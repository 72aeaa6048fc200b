/*
 * A date picker with a day-first dotted format when Polish is set, or year-month-day otherwise.
 * Changing Polish reformats and repaints at once. ApplyTheme colors the field and the drop-down
 * calendar.
 */
using System.ComponentModel;
namespace MivoRa;
internal sealed class ThemedDatePicker:DateTimePicker{
 bool polish=true;
 public ThemedDatePicker(){
  Format=DateTimePickerFormat.Custom;
  CustomFormat="dd.MM.yyyy";
 }
 /// <summary>
 /// Hidden keeps the designer from writing this property into generated code.
 /// </summary>
 [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
 public bool Polish{
  get=>polish;
  set{polish=value;CustomFormat=value?"dd.MM.yyyy":"yyyy-MM-dd";Invalidate();}
 }
 public void ApplyTheme(){
  BackColor=CalendarMonthBackground=ThemePalette.Field;
  ForeColor=SystemColors.WindowText;//the field is painted in SystemColors.Window, whatever BackColor says
  CalendarForeColor=Color.White;
  CalendarTitleBackColor=ThemePalette.Strong;
  CalendarTitleForeColor=Color.White;
  Invalidate();
 }
}
