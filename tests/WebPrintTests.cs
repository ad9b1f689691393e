using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using TELRERIX.LFrom;
using TELRERIX.Web.WebPrint;
using Xunit;

public class WebPrintTests
{
	const string Columns="<?xml version='1.0'?><!-- columns --><cols><c name='grp' colname='Group' groupby='true'/><c name='name' colname='Name'/>"
		+"<c name='qty' colname='Qty' needcalc='true'/><c name='amt' colname='Amount' needcalc='true' decimal='2'/>"
		+"<c name='day' colname='Day'/></cols>";

	/// <summary>
	/// The groups are interleaved (B, A, B, A), so the print has to sort them. 1000 checks digit
	/// grouping, the name checks escaping, and the null day checks an empty cell. Sums: A 2+4=6 and
	/// 2.25+1=3.25; B 1000+3=1003 and 1.50+0.25=1.75; total 1009 and 5.00.
	/// </summary>
	static DataTable Sales()
	{
		DataTable dt=new DataTable();
		dt.Columns.Add("grp",typeof(string));
		dt.Columns.Add("name",typeof(string));
		dt.Columns.Add("qty",typeof(int));
		dt.Columns.Add("amt",typeof(decimal));
		dt.Columns.Add("day",typeof(DateTime));
		dt.Rows.Add(new object[]{"B","x",1000,1.50m,new DateTime(2020,1,2)});
		dt.Rows.Add(new object[]{"A","R&D <b>",2,2.25m,DBNull.Value});
		dt.Rows.Add(new object[]{"B","z",3,0.25m,new DateTime(2020,1,3)});
		dt.Rows.Add(new object[]{"A","w",4,1m,new DateTime(2020,1,4)});
		return dt;
	}

	/// <summary>Each table row of ExcelPrint's output, its cells' contents joined by "|".</summary>
	static string[] ExcelRows(string html)
	{
		// Cell contents are taken raw, so entities stay escaped (T&amp;C). Singleline lets a row
		// span lines; a cell may not.
		MatchCollection rows=Regex.Matches(html,"<tr>(.*?)</tr>",RegexOptions.Singleline);
		string[] result=new string[rows.Count];
		for (int i=0;i<rows.Count;i++)
		{
			ArrayList cells=new ArrayList();
			foreach (Match cell in Regex.Matches(rows[i].Groups[1].Value,"<td[^>]*>(.*?)</td>"))
			{
				cells.Add(cell.Groups[1].Value);
			}
			result[i]=string.Join("|",(string[])cells.ToArray(typeof(string)));
		}
		return result;
	}

	/// <summary>Each row of an LForm sheet but the bottom edge, its cells' values joined by "|",
	/// without the narrow closing cell.</summary>
	static string[] LFormRows(XmlDocument doc)
	{
		XmlNodeList rows=doc.SelectNodes("//Rows/Row");
		// Drops the last row and each row's last cell. Needs at least one row and one cell per
		// row, or an array size goes negative and the allocation throws.
		string[] result=new string[rows.Count-1];
		for (int i=0;i<result.Length;i++)
		{
			XmlNodeList cells=rows[i].SelectNodes("Cell");
			string[] values=new string[cells.Count-1];
			for (int j=0;j<values.Length;j++)
			{
				// GetAttribute gives an empty string when Value is absent, as for placeholder
				// cells under a merge.
				values[j]=((XmlElement)cells[j]).GetAttribute("Value");
			}
			result[i]=string.Join("|",values);
		}
		return result;
	}

	/// <summary>Runs Print() of ExcelPrint or LFormPrint inside a request and gives the body.</summary>
	static string PrintInRequest(object print,out HttpResponse response)
	{
		// Under Mono the first XmlSerializer built inside such a context fails in the web
		// configuration lookup; one built before it avoids that.
		new XmlSerializer(typeof(LFormData));
		StringWriter body=new StringWriter();
		response=new HttpResponse(body);
		// Print() writes to the current context's Response, so the response built here is the one
		// inspected.
		HttpContext.Current=new HttpContext(new HttpRequest("","http://localhost/",""),response);
		try
		{
			if (print is ExcelPrint)
			{
				((ExcelPrint)print).Print();
			}
			else
			{
				((LFormPrint)print).Print();
			}
		}
		finally
		{
			// Cleared even when Print throws, so no later test runs inside this request.
			HttpContext.Current=null;
		}
		return body.ToString();
	}

	[Fact]
	public void ExcelPrintToStream_WritesGroupedRowsWithSubtotalsAndTotal()
	{
		string columns=Columns;
		ExcelPrint print=new ExcelPrint(ref columns,Sales());
		print.Title="T&C x";
		MemoryStream stream=new MemoryStream();
		print.PrintTo(stream);

		string[] rows=ExcelRows(Encoding.GetEncoding("GB2312").GetString(stream.ToArray()));
		Assert.Equal(new string[]{
			"T&amp;C x",
			DateTime.Now.ToString("yyyy-MM-dd"),
			"Group|Name|Qty|Amount|Day"},new string[]{rows[0],rows[1],rows[2]});
		Assert.StartsWith("A|",rows[3]);
		Assert.StartsWith("A|",rows[4]);
		// Within a group only this row's content is checked, not its place.
		Assert.Contains("A|R&amp;D &lt;b&gt;|2|2.25|",rows);
		// Excel output does not group digits (1003), unlike the LForm output (1,003).
		Assert.Equal("&nbsp;&nbsp;Group小计||6|3.25|",rows[5]);
		Assert.StartsWith("B|",rows[6]);
		Assert.StartsWith("B|",rows[7]);
		Assert.Equal("&nbsp;&nbsp;Group小计||1003|1.75|",rows[8]);
		Assert.Equal("&nbsp;&nbsp;合&nbsp;&nbsp;计&nbsp;&nbsp;||1009|5.00|",rows[9]);
		Assert.Equal(10,rows.Length);
	}

	[Fact]
	public void ExcelPrintToFile_ReplacesAnExistingFile()
	{
		string file=Path.GetTempFileName();
		try
		{
			// The old content is longer than the sheet. The checks below fail unless the file is
			// truncated rather than overwritten in place.
			File.WriteAllText(file,new string('x',100000));
			string columns=Columns;
			new ExcelPrint(ref columns,Sales()).PrintTo(file);
			string text=File.ReadAllText(file,Encoding.GetEncoding("GB2312"));
			Assert.StartsWith("<html>",text);
			Assert.DoesNotContain("x</html>",text);
			Assert.EndsWith("</html>"+Environment.NewLine,text);
		}
		finally
		{
			File.Delete(file);
		}
	}

	[Fact]
	public void ExcelPrint_SendsTheSheetAsTheResponse()
	{
		string columns=Columns;
		ExcelPrint print=new ExcelPrint(ref columns,Sales());
		print.Title="Sales report";
		HttpResponse response;
		string body=PrintInRequest(print,out response);

		Assert.Equal("application/vnd.ms-excel",response.ContentType);
		Assert.Equal("GB2312",response.Charset);
		Assert.Equal("filename=Sales.xls",response.Headers["Content-Disposition"]);
		Assert.StartsWith("<html>",body);
		Assert.Contains("&nbsp;&nbsp;合&nbsp;&nbsp;计&nbsp;&nbsp;",body);
		Assert.EndsWith("</html>"+Environment.NewLine,body);
	}

	[Fact]
	public void LFormPrint_SendsTheSheetAsXml()
	{
		string columns=Columns;
		LFormPrint print=new LFormPrint(ref columns,Sales());
		print.Title="Sales";
		HttpResponse response;
		string body=PrintInRequest(print,out response);

		Assert.Equal("text/xml",response.ContentType);
		Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>",body);
		XmlDocument doc=new XmlDocument();
		doc.LoadXml(body);
		string[] rows=LFormRows(doc);
		// Only LForm groups digits and pads the total's label with spaces. The amount 1 prints as
		// 1.00 under decimal='2'. Days print as yyyy-MM-dd, and the null day prints empty.
		Assert.Equal(new string[]{
			"Sales||||",
			DateTime.Now.ToString("yyyy-MM-dd")+"||||",
			"Group|Name|Qty|Amount|Day",
			"A|R&D <b>|2|2.25|",
			"A|w|4|1.00|2020-01-04",
			"Group小计||6|3.25|",
			"B|x|1,000|1.50|2020-01-02",
			"B|z|3|0.25|2020-01-03",
			"Group小计||1,003|1.75|",
			"  合  计  ||1,009|5.00|"},rows);

		// The title spans the data columns, in a bold font of its own on the header colour.
		XmlElement title=(XmlElement)doc.SelectSingleNode("//Rows/Row/Cell");
		Assert.Equal("Center",title.GetAttribute("Align"));
		Assert.Equal("33",title.GetAttribute("BgColorIndex"));
		XmlElement font=(XmlElement)doc.SelectNodes("//Fonts/Font")[int.Parse(title.GetAttribute("FontIndex"))];
		Assert.Equal("-19",font.GetAttribute("Height"));
		Assert.Equal("700",font.GetAttribute("Weight"));
		Assert.Equal(3,doc.SelectNodes("//Fonts/Font").Count);
		XmlNodeList merges=doc.SelectNodes("//Merges/Merge");
		Assert.Equal(2,merges.Count);
		// Merge bounds are zero-based: Row1=1 is the date row, and Column2=4 is the fifth and last
		// data column.
		Assert.Equal("4",((XmlElement)merges[1]).GetAttribute("Column2"));
		Assert.Equal("1",((XmlElement)merges[1]).GetAttribute("Row1"));

		// Placeholder cells under a merge set nothing, so the default cell applies to them.
		Assert.Equal(0,doc.SelectNodes("//Rows/Row")[0].SelectNodes("Cell")[1].Attributes.Count);
		// Row 4 is "A|w|..." (title, date, header, then data). Its amount cell carries the
		// column's decimal='2'.
		XmlElement amount=(XmlElement)doc.SelectNodes("//Rows/Row")[4].SelectNodes("Cell")[3];
		Assert.Equal("Number",amount.GetAttribute("DataType"));
		Assert.Equal("2",amount.GetAttribute("Decimal"));
		// Row 9 is the grand total row.
		Assert.Equal("37",((XmlElement)doc.SelectNodes("//Rows/Row")[9].SelectNodes("Cell")[2]).GetAttribute("BgColorIndex"));

		// The bottom edge row, alone of all rows, has no row number; it draws only top borders.
		Assert.Equal("0",((XmlElement)doc.SelectSingleNode("//Rows/Row")).GetAttribute("RowNumber"));
		// Row 0 above carries RowNumber="0" because the setter raises its flag for any value. The
		// edge has five data cells plus the closing one, hence 6.
		XmlElement edge=(XmlElement)doc.SelectSingleNode("//Rows/Row[last()]");
		Assert.False(edge.HasAttribute("RowNumber"));
		Assert.Equal("0",((XmlElement)edge.SelectSingleNode("Cell")).GetAttribute("LeftBorder"));
		Assert.Equal(6,edge.SelectNodes("Cell").Count);
	}

	[Fact]
	public void ArgumentCheck_ThrowsOnNullEmptyAndOutOfRange()
	{
		Assert.Throws<ArgumentNullException>(delegate { ArgumentCheck.CheckNull(null,"a"); });
		Assert.Throws<ArgumentNullException>(delegate { ArgumentCheck.CheckEmptyString("","a"); });
		Assert.Throws<ArgumentOutOfRangeException>(delegate { ArgumentCheck.CheckRange(11,"a",1,10); });
		Assert.Throws<ArgumentOutOfRangeException>(delegate { ArgumentCheck.CheckRange(0,"a",1,10); });
		// CheckNull accepts an empty string and a null name. CheckRange bounds are inclusive at
		// both ends: 10 passes, while 0 and 11 throw.
		ArgumentCheck.CheckNull("",null);
		ArgumentCheck.CheckEmptyString("b","a");
		ArgumentCheck.CheckRange(10,"a",1,10);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void NestedGroups_ChangeInOuterGroupClosesInnerOne(bool lform)
	{
		// Rows arrive unordered (A, B, A) and no title is set, so the output starts at the header.
		// Inner subtotals close before the outer one. The A/2 group's only qty is null, so its
		// subtotal is 0 and A's outer subtotal is 1. Note is text, so needcalc leaves its subtotal
		// empty.
		DataTable dt=new DataTable();
		dt.Columns.Add("outer",typeof(string));
		dt.Columns.Add("inner",typeof(int));
		dt.Columns.Add("note",typeof(string));
		dt.Columns.Add("qty",typeof(long));
		dt.Rows.Add(new object[]{"A",1,"n",1});
		dt.Rows.Add(new object[]{"B",1,"n",4});
		dt.Rows.Add(new object[]{"A",2,"n",DBNull.Value});
		// A group column is not summed, even when needcalc is set.
		XmlDocument columns=new XmlDocument();
		columns.LoadXml("<?xml version='1.0'?><cols><c name='outer' colname='Outer' groupby='true'/>"
			+"<c name='inner' colname='Inner' groupby='true' needcalc='true'/>"
			+"<c name='note' colname='Note' needcalc='true'/><c name='qty' colname='Qty' needcalc='true'/></cols>");

		string[] rows;
		if (lform)
		{
			HttpResponse response;
			XmlDocument doc=new XmlDocument();
			doc.LoadXml(PrintInRequest(new LFormPrint(columns,dt),out response));
			rows=LFormRows(doc);
		}
		else
		{
			MemoryStream stream=new MemoryStream();
			new ExcelPrint(columns,dt).PrintTo(stream);
			rows=ExcelRows(Encoding.GetEncoding("GB2312").GetString(stream.ToArray()));
		}
		// Padding differs between outputs: &nbsp; in Excel and spaces in LForm. Stripping it lets
		// one expectation serve both.
		for (int i=0;i<rows.Length;i++)
		{
			rows[i]=rows[i].Replace("&nbsp;","").Replace(" ","");
		}
		Assert.Equal(new string[]{
			"Outer|Inner|Note|Qty",
			"A|1|n|1",
			"Inner小计|||1",
			"A|2|n|",
			"Inner小计|||0",
			"Outer小计|||1",
			"B|1|n|4",
			"Inner小计|||4",
			"Outer小计|||4",
			"合计|||5"},rows);
	}

	[Fact]
	public void ColumnDefinitions_FromXmlInAnyCaseWithDefaultsAndFromNameValueCollection()
	{
		DataTable dt=new DataTable();
		dt.Columns.Add("a",typeof(string));
		dt.Columns.Add("b",typeof(double));
		dt.Rows.Add(new object[]{"r",1.5});

		// Attribute names match in any case, and column order follows the definitions, not the
		// table (B before A).
		string columns="<cols><c NAME='b' ColName='B col' COLWIDTH='50'/><c Name='a' colName='A col'/></cols>";
		MemoryStream stream=new MemoryStream();
		new ExcelPrint(ref columns,dt.DefaultView).PrintTo(stream);
		string html=Encoding.GetEncoding("GB2312").GetString(stream.ToArray());
		Assert.Equal("B col|A col",ExcelRows(html)[0]);
		Assert.Contains("<td width=\"100\"",html);
		Assert.Contains("<td width=\"120\"",html);
		Assert.Contains("\\#\\,\\#\\#0\\.00_ ",html);

		// Keys name the data columns and values give the headers, in the order added.
		NameValueCollection fields=new NameValueCollection();
		fields.Add("a","A col");
		fields.Add("b","B col");
		stream=new MemoryStream();
		new ExcelPrint(fields,dt).PrintTo(stream);
		html=Encoding.GetEncoding("GB2312").GetString(stream.ToArray());
		Assert.Equal(new string[]{"A col|B col","r|1.5"},ExcelRows(html));
		Assert.Contains("<td width=\"240\"",html);
	}
}
