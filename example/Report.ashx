<%@ WebHandler Language="C#" Class="Report" %>
using System;
using System.Data;
using System.Web;
using TELRERIX.Web.WebPrint;

/// <summary>
/// The example report: /Report.ashx?title=... sends it for Excel, and with &amp;format=lform as
/// an LForm sheet.
/// </summary>
public class Report : IHttpHandler
{
	public bool IsReusable
	{
		get {return true;}
	}

	public void ProcessRequest(HttpContext context)
	{
		DataTable dt=new DataTable();
		dt.Columns.Add("dept",typeof(string));
		dt.Columns.Add("item",typeof(string));
		dt.Columns.Add("qty",typeof(int));
		dt.Columns.Add("amount",typeof(decimal));
		dt.Columns.Add("sold",typeof(DateTime));
		dt.Rows.Add(new object[]{"Tools","Hammer",3,36.00m,new DateTime(2026,3,2)});
		dt.Rows.Add(new object[]{"Garden","Rake",1,18.50m,new DateTime(2026,3,4)});
		dt.Rows.Add(new object[]{"Tools","Saw",2,51.90m,new DateTime(2026,3,5)});
		dt.Rows.Add(new object[]{"Garden","Hose",4,99.60m,new DateTime(2026,3,9)});

		string columns="<columns>"
			+"<column name='dept' colname='Department' groupby='true'/>"
			+"<column name='item' colname='Item'/>"
			+"<column name='qty' colname='Quantity' needcalc='true'/>"
			+"<column name='amount' colname='Amount' needcalc='true' decimal='2'/>"
			+"<column name='sold' colname='Sold'/>"
			+"</columns>";

		string title=context.Request.QueryString["title"];
		if (title==null)
		{
			title=string.Empty;
		}
		if (context.Request.QueryString["format"]=="lform")
		{
			LFormPrint lform=new LFormPrint(ref columns,dt);
			lform.Title=title;
			lform.Print();
		}
		else
		{
			ExcelPrint excel=new ExcelPrint(ref columns,dt);
			excel.Title=title;
			excel.Print();
		}
	}
}
