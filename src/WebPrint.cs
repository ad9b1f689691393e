/*
 * Exports a DataView as an HTML table that Excel opens as a spreadsheet, with an optional title
 * block, a caption row, the data rows, subtotal rows for each group level and a grand total row.
 * Column definitions come either from a name/caption collection or from XML elements, and become
 * DataField objects held in insertion order in a DataFieldCollection. Every constructor ends in
 * DoWithDV, which sorts the view by the group-by columns and prepares zeroed running sums for the
 * summable numeric columns. Print sends the markup to the current HTTP response, and PrintTo
 * writes the same markup as GB2312 to a stream or file. For each row, PrintGroupRow must run
 * before PrintDataRow, and a final PrintGroupRow(null) closes every open group and emits the grand
 * total.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Collections.Specialized;
 namespace TELRERIX.Web.WebPrint
{
 public class ExcelPrint
 {
  private string _Title = string.Empty;
  private DataFieldCollection DataFieldCol = new DataFieldCollection();
  /// <summary>
  /// Hold the previous and current value of each group column as strings; PrintGroupRow compares
  /// them to detect where a group ends.
  /// </summary>
  private NameValueCollection CompPre = new NameValueCollection();
  private NameValueCollection CompCur = new NameValueCollection();
  /// <summary>
  /// Group column names, in field order from outermost to innermost group.
  /// </summary>
  private NameValueCollection Group = new NameValueCollection();
  private NameValueCollection Calc = new NameValueCollection();
  /// <summary>
  /// Maps each group column to its own dictionary of running sums, one per summed column, because
  /// nested groups close at different rows.
  /// </summary>
  private ListDictionary CalcList = new ListDictionary();
  private ListDictionary TotalCalc = new ListDictionary();
  /// <summary>
  /// Set by Print and PrintTo before the first row, so that the first PrintGroupRow call only seeds
  /// the comparison values.
  /// </summary>
  private bool isfirstrow;
  private DataTable DT;
  private DataView DV;
  private HttpResponse Resp;
  private HtmlTextWriter writer;
  /// <summary>
  /// Each key is a data column name and its value is the caption; the fields keep their defaults,
  /// so there is no grouping and there are no sums.
  /// </summary>
  public ExcelPrint(NameValueCollection fields,DataView dv)
  {
  foreach(string str in fields.Keys)
  {
   DataFieldCol.Add(new DataField(str,fields[str]));
  }
  DoWithDV(dv);
  }
  public ExcelPrint(NameValueCollection fields,DataTable dt):this(fields,dt.DefaultView)
  {
  }
  /// <summary>
  /// Each element under the document's root describes one column, in display order.
  /// </summary>
  public ExcelPrint(XmlDocument xdoc,DataView dv)
  {
  foreach(XmlNode xn in xdoc.DocumentElement.SelectNodes("*"))
  {
   DataFieldCol.Add(new DataField(xn));
  }
  DoWithDV(dv);
  }
  public ExcelPrint(XmlDocument xdoc,DataTable dt):this(xdoc,dt.DefaultView)
  {
  }
  /// <summary>
  /// The string is only parsed as XML and is not reassigned.
  /// </summary>
  public ExcelPrint(ref string xmlstr,DataView dv)
  {
  XmlDocument xdoc = new XmlDocument();
  xdoc.LoadXml(xmlstr);
  foreach(XmlNode xn in xdoc.DocumentElement.SelectNodes("*"))
  {
   DataFieldCol.Add(new DataField(xn));
  }
  DoWithDV(dv);
  }
  public ExcelPrint(ref string xmlstr,DataTable dt):this(ref xmlstr,dt.DefaultView)
  {
  }
  public string Title
  {
  get
  {
   return _Title;
  }
  set
  {
   _Title = value;
  }
  }
  /// <summary>
  /// Maps a CLR type's full name to the category that decides alignment, number format and whether
  /// a column can be summed; for example "System.Byte" falls to "other", so it is centered and
  /// never summed.
  /// </summary>
  protected string GetDataType(string tp)
  {
  string dtype = "other";
  switch(tp)
  {
  case "System.Char":
  case "System.String":
   dtype = "string";
   break;
  case "System.DateTime":
  case "System.TimeSpan":
   dtype = "time";
   break;
  case "System.Int16":
  case "System.Int32":
  case "System.Int64":
  case "System.UInt16":
  case "System.UInt32":  
  case "System.UInt64":  
   dtype = "number";
   break;
  case "System.Decimal":
  case "System.Double":
  case "System.Single":
   dtype = "decimal";
   break;
  default:
   dtype = "other";
   break;
  }
  return dtype;
  }
  /// <summary>
  /// Builds a quoted Excel number format with a thousands separator; for dec 2, two '0' characters
  /// are appended after the escaped decimal point, then "_ " and the closing quote, giving
  /// "\#\,\#\#0\.00_ " inside quotes; for dec 0 there is no decimal point.
  /// </summary>
  protected string GetNumberFormat(int dec)
  {
  string fmt = "\"\\#\\,\\#\\#0\\.";
  if(dec == 0)
  {
   fmt = "\"\\#\\,\\#\\#0_ \"";
  }
  else
  {
   fmt = fmt.PadRight(fmt.Length + dec,'0');
   fmt +="_ \"";
  }
  return fmt;
  }
  /// <summary>
  /// A field marked both GroupBy and NeedCalc is only grouped, and NeedCalc on a non-numeric column
  /// is ignored; every named column must exist in the table.
  /// </summary>
  protected void DoWithDV(DataView dv)
  {
  DV = dv;
  DT = dv.Table;
  StringBuilder sbsort = new StringBuilder();
  foreach(DataField df in DataFieldCol)
  {
   if(df.GroupBy)
   {
   sbsort.Append(" " + df.Name + ",");
   CompPre.Add(df.Name,"");
   CompCur.Add(df.Name,"");
   Group.Add(df.Name,df.Name);
   }
   else if(df.NeedCalc)
   {
   // DT.Columns[df.Name] is null for an unknown name, which makes this line throw.
   string tp = GetDataType(DT.Columns[df.Name].DataType.ToString());
   switch(tp)
   {
   case "number":
   case "decimal":
    Calc.Add(df.Name,df.Name);
    break;
   }
   }
  }
  // Sums start as boxed int 0 and become decimals after the first row, which is why PrintDataRow
  // reads them back through Decimal.Parse.
  foreach(string gname in Group)
  {
   ListDictionary ld = new ListDictionary();
   foreach(string cname in Calc)
   {
   ld.Add(cname,0);
   }
   CalcList.Add(gname,ld);
  }
  foreach(string cname in Calc)
  {
   TotalCalc.Add(cname,0);
  }
  // Drops the trailing comma; for group fields Dept and Team the sort becomes " Dept, Team ASC",
  // which puts rows of one group next to each other.
  if(sbsort.Length > 0)
  {
   sbsort.Remove(sbsort.Length -1,1);
   sbsort.Append(" ASC");
   DV.Sort = sbsort.ToString();
  }
  }
  /// <summary>
  /// Clears anything already buffered, sets the GB2312 encoding and the Excel content type, and
  /// derives the download name from Title.
  /// </summary>
  protected void SetupRespose()
  {
  Resp = HttpContext.Current.Response;
  writer = new HtmlTextWriter(HttpContext.Current.Response.Output);
  Resp.Clear();
  Resp.ClearContent();
  Resp.ClearHeaders();
  Resp.ContentEncoding = Encoding.GetEncoding("GB2312");
  Resp.Charset = "GB2312";
  Resp.ContentType = "application/vnd.ms-excel";
  String FileName;
  if(Title == string.Empty)
  {
   FileName = "output_rpt.xls";
  }
  else
  {
   // The name keeps the leading characters of Title up to the first whitespace or invalid path
   // character, at most 120; "Sales report" gives "Sales.xls", and a title that starts with a
   // space falls back to the default name.
   int i = 0;
   char[] invalidchars = Path.InvalidPathChars;
   for(;i!=Title.Length;i++)
   {
   if(Char.IsWhiteSpace(Title,i))
   {
    break;
   }
   bool inchar = false;
   foreach(char c in invalidchars)
   {
    if(c == Title[i])
    {
    inchar = true;
    break;
    }
   }
   if(inchar)
   {
    break;
   }
   }
   if(i == 0)
   {
   FileName = "output_rpt.xls";
   }
   else
   {
   if(i>120)
   {
    i=120;
   }
   FileName = Title.Substring(0,i)+".xls";
   }
  }
  // The name is URL-encoded so that non-ASCII characters in the title can be carried in the
  // header.
  Resp.AddHeader("Content-Disposition","filename=" + HttpUtility.UrlEncode(FileName));
  }
  /// <summary>
  /// Needs writer to be set first, which SetupRespose or PrintTo does.
  /// </summary>
  protected void PrintBegin()
  {
  writer.WriteLine("<html>");
  writer.WriteLine("<head>");
  writer.WriteLine("<title>" + HttpUtility.HtmlEncode(Title) + "</title>");
  writer.WriteLine("<META http-equiv=\"Content-Type\" Content=\"application/vnd.ms-excel; charset=GB2312\">");
  writer.WriteLine("</head>");
  writer.WriteLine("<body>");
  writer.WriteLine("<table border=1>");
  }
  protected void PrintEnd()
  {
  writer.WriteLine("</table>");
  writer.WriteLine("</body>");
  writer.WriteLine("</html>");
  }
  protected void PrintTitle()
  {
  // Two full-width rows, the title and today's date, both as wide as the sum of the column widths.
  if(Title != string.Empty)
  {
   int tablewidth = 0;
   writer.WriteLine("<tr>");
   HtmlTableCell hc = new HtmlTableCell();
   hc.InnerText = Title;
   hc.Align = "center";
   hc.Style.Add("background","#00CCFF");
   hc.Style.Add("font-weight","bold");
   hc.ColSpan = DataFieldCol.Count;
   foreach(DataField df in DataFieldCol)
   {
   tablewidth += df.ColumnWidth;
   }
   hc.Width = tablewidth.ToString();
   hc.RenderControl(writer);
   writer.WriteLine("</tr>");
   writer.WriteLine("<tr>");
   hc = new HtmlTableCell();
   hc.InnerText = DateTime.Now.ToString("yyyy-MM-dd");
   hc.Align = "left";
   hc.Style.Add("background","#00CCFF");
   hc.Style.Add("font-weight","bold");
   hc.ColSpan = DataFieldCol.Count;
   hc.Width = tablewidth.ToString();
   hc.RenderControl(writer);
   writer.WriteLine("</tr>");
  }
  }
  protected void PrintColumns()
  {
  writer.WriteLine("<tr>");
  int i = 0;
  foreach(DataField df in DataFieldCol)
  {
   HtmlTableCell hc = new HtmlTableCell();
   // The first column is drawn at double width (the default 120 becomes 240); PrintTotalRow also
   // writes the indented subtotal labels into this column.
   if(i==0)
   {
   hc.Width = (2*df.ColumnWidth).ToString();
   }
   else
   {
   hc.Width = df.ColumnWidth.ToString();
   }
   hc.Align = "center";
   hc.Style.Add("font-weight","bold");
   hc.Style.Add("background","#00CCFF");
   hc.InnerText = df.ColumnName;
   hc.RenderControl(writer);
   i++;
  }
  writer.WriteLine("</tr>");
  }
  protected void PrintDataRow(DataRowView drv)
  {
  writer.WriteLine("<tr>");
  foreach(DataField df in DataFieldCol)
  {
   string cname = df.Name;
   HtmlTableCell hc = new HtmlTableCell();
   // The value's own ToString is shown; the format below only controls how Excel reads it, and
   // "\@" keeps string columns as text.
   hc.InnerText = drv[cname].ToString();
   string tp = GetDataType(DT.Columns[cname].DataType.ToString());
   switch(tp)
   {
   case "string":
   hc.Align = "left";
   hc.Style.Add("mso-number-format","\\@");
   break;
   case "time":
   hc.Align = "center";
   break;
   case "number":
   hc.Align = "right";
   hc.Style.Add("mso-number-format",GetNumberFormat(0));
   break;
   case "decimal":
   hc.Align = "right";
   hc.Style.Add("mso-number-format",GetNumberFormat(df.Decimal));
   break;
   default:
   hc.Align = "center";
   break;
   }
   hc.RenderControl(writer);
  }
  writer.WriteLine("</tr>");
  // Adds this row's summed values to the running sums of every group level and to the grand total;
  // null and DBNull count as 0.
  foreach (string gname in Group)
  {
   ListDictionary ld = (ListDictionary)CalcList[gname];
   foreach(string cname in Calc)
   {
   decimal c1 = 0;
   decimal c2 = 0;
   object objc = drv[cname];
   if((objc != null) && (objc != DBNull.Value))
   {
    c1 = Convert.ToDecimal(objc);
   }
   // Parsing the stored value's text handles both the initial int 0 and the decimals stored later.
   c2 = Decimal.Parse(ld[cname].ToString());
   ld[cname] = c1 + c2;
   }
  }
  foreach (string cname in Calc) 
  {
  decimal c1 = 0;
  decimal c2 = 0;
  object objc = drv[cname];
  if((objc != null) && (objc != DBNull.Value))
  {
   c1 = Convert.ToDecimal(objc);
  }
  c2 = Decimal.Parse(TotalCalc[cname].ToString());
  TotalCalc[cname] = c1 + c2;
  }
  }
  /// <summary>
  /// Called before each data row with that row, and once at the end with null; it writes the
  /// subtotal rows for every group that has just closed.
  /// </summary>
  protected void PrintGroupRow(DataRowView drv)
  {
  NameValueCollection GroupOut = new NameValueCollection();
  foreach(string gname in Group)
  {
   if(drv != null)
   {
   string g = drv[gname].ToString();
   if(isfirstrow)
   {
    CompPre[gname] = g;
   }
   else
   {
    CompPre[gname] = CompCur[gname];
   }
   CompCur[gname] = g;
   }
   GroupOut.Add(gname,gname);
  }
  // On the first row there is nothing to close yet, so the values are only seeded; for an empty
  // view the final null call ends here too, so no totals are written.
  if(isfirstrow)
  {
   isfirstrow = false;
   return;
  }
  // Scans from the outer group inward, dropping unchanged levels until the first changed one; with
  // groups Dept, Team, going from (A,X) to (A,Y) leaves only Team, while (A,Y) to (B,Y) leaves
  // both Dept and Team.
  if(drv!=null)
  {
   foreach(string gname in Group)
   {
   string pre = CompPre[gname];
   string cur = CompCur[gname];
   if(pre!= cur)
   {
    CompPre[gname] = cur;
    break;
   }
   else
   {
    GroupOut.Remove(gname);
   }
   }
  }
  // Closes the innermost group first; the level at position i is indented by i pairs of
  // non-breaking spaces, and the label is the group column's caption, with a suffix added when
  // sums exist.
  for(int i = GroupOut.Count;i>0;i--) 
  {
   string fname = GroupOut[i-1];
   ListDictionary ld = (ListDictionary)CalcList[fname];
   string totalstr = DataFieldCol[fname].ColumnName;
   if(Calc.Count > 0)
   {
   totalstr += "小计";
   }
   for(int j = 0;j<i;j++)
   {
   totalstr = "&nbsp;&nbsp;" + totalstr;
   }
   writer.WriteLine("<tr>");
   PrintTotalRow(totalstr,ld);
   writer.WriteLine("</tr>");
  }
  // The grand total row is written only in the final null call, and only when some column is
  // summed.
  if((drv == null)&&(Calc.Count > 0))
  {
   writer.WriteLine("<tr>");
   PrintTotalRow("&nbsp;&nbsp;合&nbsp;&nbsp;计&nbsp;&nbsp;",TotalCalc);
   writer.WriteLine("</tr>");
  }
  }
  /// <summary>
  /// The first cell always holds the label, so a summed column placed first shows the label instead
  /// of its sum; every other cell is shaded but filled only for summed numeric columns.
  /// </summary>
  protected void PrintTotalRow(string totalstr,ListDictionary totalList)
  {
  int i = 0;
  foreach(DataField df in DataFieldCol)
  {
   HtmlTableCell hc = new HtmlTableCell();
   hc.Style.Add("background","#99CCFF");
   if(i==0)
   {
   // InnerHtml is used rather than InnerText so the "&nbsp;" padding in the label shows as spaces.
   hc.InnerHtml = totalstr;
   hc.Align = "left";
   }
   else
   {
   if(df.NeedCalc && !df.GroupBy)
   {
    string tp = GetDataType(DT.Columns[df.Name].DataType.ToString());
    switch(tp)
    {
    case "number":
     hc.Align = "right";
     hc.Style.Add("mso-number-format",GetNumberFormat(0));
     hc.InnerText = totalList[df.Name].ToString();
     // Resetting the sum after it is printed starts the next group of this level from zero.
     totalList[df.Name] = 0;
     break;
    case "decimal":
     hc.Align = "right";
     hc.Style.Add("mso-number-format",GetNumberFormat(df.Decimal));
     hc.InnerText = totalList[df.Name].ToString();
     totalList[df.Name] = 0;
     break;
    }
   }
   }
   hc.RenderControl(writer);
   i++;
  }
  }
  public void Print()
  {
  // SetupRespose must come first because it creates the writer used by the later calls.
  this.SetupRespose();
  this.PrintBegin();
  this.PrintTitle();
  this.PrintColumns();
  isfirstrow = true;
  foreach(DataRowView drv in DV)
  {
   this.PrintGroupRow(drv);
   this.PrintDataRow(drv);
  }
  this.PrintGroupRow(null);
  this.PrintEnd();
  // Ends the response, so code after Print in the same request does not run.
  Resp.End();
  }
  public void PrintTo(Stream stream)
  {
  StreamWriter sw = new StreamWriter(stream,Encoding.GetEncoding("gb2312"));
  this.writer = new HtmlTextWriter(sw);
  this.PrintBegin();
  this.PrintTitle();
  this.PrintColumns();
  isfirstrow = true;
  foreach(DataRowView drv in DV)
  {
   this.PrintGroupRow(drv);
   this.PrintDataRow(drv);
  }
  this.PrintGroupRow(null);
  this.PrintEnd();
  // Flushes so the buffered text reaches the stream; the stream is left open for the caller.
  writer.Flush();
  }
  public void PrintTo(string fileName)
  {
  // Creates or overwrites the file, and the finally block closes it even if writing fails.
  FileStream fs = new FileStream(fileName, FileMode.Create,FileAccess.Write);
  try
  {
   this.PrintTo(fs);
  }
  finally
  {
   fs.Close();
  }
  }
 }
 /// <summary>
 /// Keyed by DataField.Name in insertion order, which sets the column order and the group nesting
 /// order.
 /// </summary>
 class DataFieldCollection: NameObjectCollectionBase
 {
  /// <summary>
  /// Wraps the base key enumerator and turns each key into its DataField through the string
  /// indexer, so foreach yields fields rather than names.
  /// </summary>
  private class DataFieldCollectionEnumerator: System.Collections.IEnumerator
  {
  private DataFieldCollection _datafieldcollection;
  private System.Collections.IEnumerator _enumerator;
  public DataFieldCollectionEnumerator(DataFieldCollection datafieldcollection,System.Collections.IEnumerator enumerator)
  {
   this._datafieldcollection = datafieldcollection;
   this._enumerator = enumerator;
  }
  public virtual bool MoveNext()
  {
   return _enumerator.MoveNext();
  }
  public virtual void Reset()
  {
   _enumerator.Reset();
  }
  public virtual object Current
  {
   get{
   return _datafieldcollection[(string)_enumerator.Current];
   }
  }
  }
  public DataFieldCollection()
  {
  }
  public DataFieldCollection(DataField[] datafield)
  {
  ArgumentCheck.CheckNull(datafield,"datafield");
  foreach(DataField df in datafield)
  {
   BaseAdd(df.Name,df);
  }
  }
  public void Add(DataField datafield)
  {
  ArgumentCheck.CheckNull(datafield,"datafield");
  BaseAdd(datafield.Name,datafield);
  }
  public DataField this[int index]
  {
  get
  {
   return (DataField)BaseGet(index);
  }
  }
  public DataField this[string key]
  {
  get
  {
   return (DataField)BaseGet(key);
  }
  }
  public  System.Collections.IEnumerator GetEnumerator()
  {
  return new DataFieldCollectionEnumerator(this,base.GetEnumerator());
  }
 }
 /// <summary>
 /// Fields are set only in the constructors; the defaults are width 120, 2 decimals, and no
 /// grouping or summing.
 /// </summary>
 class DataField
 {
  public readonly string Name = string.Empty;
  public readonly string ColumnName = string.Empty;
  public readonly int ColumnWidth = 120;
  public readonly int Decimal = 2;
  public readonly bool GroupBy;
  public readonly bool NeedCalc;
  public DataField(string name,string columnname)
  {
  Name = name;
  ColumnName = columnname;
  }
  /// <summary>
  /// Attribute names match in any case and unknown attributes are ignored; a colwidth or decimal
  /// that is not an integer, or a groupby or needcalc that is not a boolean, throws
  /// FormatException.
  /// </summary>
  public DataField(XmlNode xn)
  {
  foreach(XmlAttribute xa in xn.Attributes)
  {
   switch(xa.Name.ToLower())
   {
   case "name":
    Name = xa.Value;
    break;
   case "colname":
    ColumnName = xa.Value;
    break;
   case "colwidth":
    ColumnWidth = int.Parse(xa.Value);
    break;
   case "decimal":
    Decimal = int.Parse(xa.Value);
    break;
   case "groupby":
    GroupBy = bool.Parse(xa.Value);
    break;
   case "needcalc":
    NeedCalc = bool.Parse(xa.Value);
    break;
   }
  }
  }
 }
 /// <summary>
 /// Static guard methods that throw when an argument fails the check.
 /// </summary>
 public class ArgumentCheck
 {
  public static void CheckNull(object arg, string paramName)
  {
  if (null == arg)
   throw new ArgumentNullException(paramName, "Null reference passed as argument.");
  }
  public static void CheckEmptyString(string arg, string paramName)
  {
  // Verify.
  if (string.Empty == arg)
   throw new ArgumentNullException(paramName, "Empty string passed as argument.");
  }
  /// <summary>
  /// Both bounds are inclusive.
  /// </summary>
  public static void CheckRange(int arg, string paramName, int minValue, int maxValue)
  {
  // Verify.
  if ((arg < minValue) || (arg > maxValue))
   throw new System.ArgumentOutOfRangeException(paramName, arg,
   "Out of range value passed as argument.");
  }
 }
}
