/*
 * Builds a spreadsheet-style LFormData worksheet from a DataView and a list of field definitions,
 * then sends it as XML as the whole HTTP response. The constructors fill DataFieldCol. DoWithDV
 * then sorts the view by the group-by fields and sets up zeroed running sums for the numeric
 * calculated fields. Print drives CreateLFormData, which writes an optional title and date, a
 * caption row, and then, for each row, a subtotal check in PrintGroupRow followed by the data row
 * in PrintDataRow, which adds to the sums. PrintTotalRow writes the sums and resets them, and a
 * final PrintGroupRow(null) writes every remaining subtotal and the grand total.
 */
using System;
using System.Data;
using System.Xml;
using System.Web;
using System.Text;
using System.Collections.Specialized;
using TELRERIX.LFrom;

namespace TELRERIX.Web.WebPrint
{
	public class LFormPrint
	{
		/// <summary>
		/// Height of caption, data and total rows; its negative is also used as the title font
		/// height.
		/// </summary>
		private const int CELL_HEIGHT = 19;
		private const int TITLE_HEIGHT = 30;

		/// <summary>
		/// Each key becomes a DataField built from the key and its value, and the order of
		/// DataFieldCol is the column order of the output.
		/// </summary>
		public LFormPrint(NameValueCollection fields, DataView dv)
		{
			foreach (string key in fields.Keys)
			{
				this.DataFieldCol.Add(new DataField(key, fields[key]));
			}
			// Must run after the field loop, because DoWithDV reads DataFieldCol to pick group and
			// calc fields and to sort dv.
			DoWithDV(dv);
		}
		/// <summary>
		/// The DataTable overloads pass the table's DefaultView, so the sort set by DoWithDV stays
		/// on that shared view after construction.
		/// </summary>
		public LFormPrint(NameValueCollection fields, DataTable dt):this(fields,dt.DefaultView)
		{
		}
		public LFormPrint(XmlDocument xdoc, DataView dv)
		{
			// Each element under the root of the document describes one field.
			foreach (XmlNode node in xdoc.DocumentElement.SelectNodes("*"))
			{
				this.DataFieldCol.Add(new DataField(node));
			}
			DoWithDV(dv);
		}
		public LFormPrint(XmlDocument xdoc, DataTable dt):this(xdoc,dt.DefaultView)
		{
		}
		public LFormPrint(ref string xmlstr, DataView dv)
		{
			XmlDocument xdoc=new XmlDocument();
			// LoadXml throws on malformed text before any field is added.
			xdoc.LoadXml(xmlstr);

			foreach (XmlNode node in xdoc.DocumentElement.SelectNodes("*"))
			{
				this.DataFieldCol.Add(new DataField(node));
			}
			DoWithDV(dv);
		}
		public LFormPrint(ref string xmlstr, DataTable dt):this(ref xmlstr,dt.DefaultView)
		{
		}



		/// <summary>
		/// Read only while printing, so it can be set any time before Print; if it is left empty,
		/// no title or date rows are written.
		/// </summary>
		private string _title=string.Empty;
		public string Title
		{
			set	{_title=value;}
			get	{return _title;}
		}

		private DataFieldCollection DataFieldCol=new DataFieldCollection();
		/// <summary>
		/// For each group field, the value from the previous data row and from the current one;
		/// PrintGroupRow compares them to find the outermost group that changed.
		/// </summary>
		private NameValueCollection CompPre = new NameValueCollection();
		private NameValueCollection CompCur = new NameValueCollection();
		/// <summary>
		/// Group and Calc map each field name to itself; iterating them yields the names in
		/// insertion order, which for Group is the nesting order, outermost first.
		/// </summary>
		private NameValueCollection Group = new NameValueCollection();
		private NameValueCollection Calc = new NameValueCollection();
		/// <summary>
		/// CalcList gives each group field its own running sum per calc field, and TotalCalc holds
		/// the grand sums; values start as int 0 and become decimal after the first addition.
		/// </summary>
		private ListDictionary CalcList = new ListDictionary();
		private ListDictionary TotalCalc = new ListDictionary();
		/// <summary>
		/// True until PrintGroupRow has seen the first data row, which has no earlier row to
		/// compare with.
		/// </summary>
		private bool isfirstrow;
		private DataTable dataTable;
		private DataView dataView;
		private LFormData data;

		/// <summary>
		/// Next worksheet row number, used for RowNumber and merge ranges; currentColumn is not
		/// changed from 0 anywhere in this class.
		/// </summary>
		private int currentRow=0;
		private int currentColumn=0;

		/// <summary>
		/// Maps a column's full type name to the category that drives alignment, formatting and
		/// whether the field can be summed; types such as Boolean, Byte or Guid fall to "other".
		/// </summary>
		protected string GetDataType(string tp)
		{
			string dataType = "other";
			switch(tp)
			{
				case "System.Char":
				case "System.String":
					dataType="string";
					break;

				case "System.DateTime":
				case "System.TimeSpan":
					dataType="time";
					break;				

				case "System.Decimal":
				case "System.Single":
				case "System.Double":
					dataType="decimal";
					break;

				case "System.Int16":
				case "System.Int32":
				case "System.Int64":
				case "System.UInt16":
				case "System.UInt32":
				case "System.UInt64":
					dataType="number";
					break;

				default:
					break;
			}
			return dataType;
		}

		protected void DoWithDV(DataView dv)
		{
			dataView=dv;
			// Field names must be columns of dv.Table, because every later step looks columns up
			// by name.
			dataTable=dv.Table;
			StringBuilder sbsort = new StringBuilder();
			//取得分组字段，计算字段
			foreach (DataField df in DataFieldCol)
			{
				// A field marked both GroupBy and NeedCalc is treated only as a group field and is
				// never summed.
				if (df.GroupBy)
				{
					//分组字段
					sbsort.Append(" " + df.Name + ",");
					this.CompPre.Add(df.Name, "");
					this.CompCur.Add(df.Name, "");
					this.Group.Add(df.Name, df.Name);
				}
				else if (df.NeedCalc) 
				{
					//计算字段
					switch(GetDataType(this.dataTable.Columns[df.Name].DataType.ToString()))
					{
						// NeedCalc fields whose column is not an integer or floating type are not
						// added to Calc and get no total.
						case "number":
						case "decimal":
							this.Calc.Add(df.Name, df.Name);
							break;
					}
				}
			}
			//分组的结果集
			ListDictionary ld;
			foreach (string name in this.Group) 
			{
				ld = new ListDictionary();
				foreach (string fdname in this.Calc) 
				{
					ld.Add(fdname, 0);
				}
				this.CalcList.Add(name, ld);
			}
			//结果集
			foreach (string fdname in this.Calc) 
			{
				this.TotalCalc.Add(fdname, 0);
			}

			// Drops the trailing comma and appends ASC, so group fields A and B give " A, B ASC";
			// sorting puts equal group values next to each other, so a change of value marks a
			// group boundary.
			if (sbsort.Length > 0)
			{
				sbsort.Remove(sbsort.Length-1,1);
				sbsort.Append(" ASC");
				this.dataView.Sort=sbsort.ToString();
			}
			
		}

		/// <summary>
		/// Needs a live HttpContext; it discards anything already buffered, and Response.End ends
		/// the request, so nothing the caller writes afterwards reaches the client.
		/// </summary>
		public void Print()
		{
			CreateLFormData();
			LFormSerializer serializer=new LFormSerializer();
			string xmlString=serializer.Serialize(data);

			HttpResponse httpResponse=HttpContext.Current.Response;

			httpResponse.Clear();
			httpResponse.ClearContent();
			httpResponse.ClearHeaders();
			httpResponse.ContentType="text/xml";
			httpResponse.ContentEncoding=Encoding.UTF8;
			httpResponse.Write(xmlString);
			httpResponse.Flush();
			httpResponse.End();
		}
		private void CreateLFormData()
		{
			// data must exist before GetFontIndex runs, because fonts are registered in its
			// worksheet's font table.
			data=new LFormData();

			TableCellType defCell=data.WorkSheet.Properties.Default.TableCell;
			defCell.Align=AlignStyle.Left;
			defCell.LeftBorder=1;
			defCell.TopBorder=1;

			FontType font=new FontType();
			font.FaceName="宋体";
			font.Height=-12;
			font.Weight=400;

			defCell.FontIndex=GetFontIndex(font);

			// One column per field plus a narrow trailing column of width 8; every row below
			// appends one extra cell for it.
			ColDefType[] cols=new ColDefType[this.DataFieldCol.Count+1];
			for (int i=0;i<this.DataFieldCol.Count;i++)
			{
				cols[i]=new ColDefType(this.DataFieldCol[i].ColumnWidth);
			}
			cols[this.DataFieldCol.Count]=new ColDefType(8);

			data.WorkSheet.Table.Cols=cols;

			currentRow=0;
			currentColumn=0;
			//打印表头
			PrintTitle();
			//打印字段栏
			PrintColumns();
			//打印
			this.isfirstrow=true;
			// PrintGroupRow runs first so that the subtotal of a group that just ended is written
			// before the row that starts the next group, and its sums don't yet include that row.
			foreach(DataRowView drv in this.dataView)
			{
				PrintGroupRow(drv);
				PrintDataRow(drv);
			}
			// After the last row, null writes the subtotals of every group level and the grand
			// total; for an empty view isfirstrow is still true, so nothing is written.
			PrintGroupRow(null);

			// Closing row of height 8 whose top borders draw the bottom edge of the table.
			TableRowType row=new TableRowType();
			row.Height=8;
			for(int i=0;i<this.DataFieldCol.Count;i++)
			{
				TableCellType cell=new TableCellType();
				cell.TopBorder=1;
				cell.LeftBorder=0;
				row.TableCells.Add(cell);
			}
			TableCellType emptycell=new TableCellType();
			emptycell.TopBorder=0;
			emptycell.LeftBorder=0;
			row.TableCells.Add(emptycell);
			data.WorkSheet.Table.Rows.Add(row);
		}
		protected void PrintTitle()
		{
			if (this.Title!=string.Empty) 
			{				
				//打印表头
				TableCellType cell = new TableCellType();
				cell.Value=this._title;
				cell.Align=AlignStyle.Center;
				cell.BgColorIndex  = ColorHelper.GetColorIndex("#00CCFF");
				cell.Transparent   = false;
				
				//设置字体
				FontType font=new FontType();
				font.FaceName="宋体";
				font.Height=-CELL_HEIGHT;
				font.Weight=700;
				cell.FontIndex=GetFontIndex(font);				
				cell.DataType=DataTypeType.Inlinestr;

				//合并单元格
				MergeType mt=new MergeType(this.currentRow,this.currentColumn,this.currentRow,this.currentColumn+DataFieldCol.Count-1);

				TableRowType row=new TableRowType();
				row.Height=TITLE_HEIGHT;
				row.RowNumber=this.currentRow;
				row.TableCells.Add(cell);

				// Count-1 blank cells fill the merged span so the row still has one cell per
				// column.
				for(int i=0;i<this.DataFieldCol.Count-1;i++)
				{
					row.TableCells.Add(new TableCellType());
				}
				TableCellType emptycell=new TableCellType();
				emptycell.LeftBorder=0;
				emptycell.TopBorder=0;
				row.TableCells.Add(emptycell);
				
				data.WorkSheet.Table.Rows.Add(row);
				
				data.WorkSheet.Merges.Add(mt);
				this.currentRow++;

				//打印表日期
				cell = new TableCellType();
				cell.Value=System.DateTime.Now.ToString("yyyy-MM-dd");
				cell.DataType=DataTypeType.DateTime;
				cell.Align  = AlignStyle.Left;
				cell.LeftBorder = 1;
				cell.TopBorder = 1;
				cell.BgColorIndex  = ColorHelper.GetColorIndex("#00CCFF");
				cell.Transparent   = false;
				
				//设置字体
				font=new FontType();
				font.FaceName="宋体";
				font.Height=-12;
				font.Weight=700;
				cell.FontIndex=GetFontIndex(font);

				row=new TableRowType();
				row.Height=CELL_HEIGHT;
				row.RowNumber=this.currentRow;
				row.TableCells.Add(cell);
				for(int i=0;i<this.DataFieldCol.Count-1;i++)
				{
					row.TableCells.Add(new TableCellType());
				}
				emptycell=new TableCellType();
				emptycell.LeftBorder = 1;
				emptycell.TopBorder = 0;
				row.TableCells.Add(emptycell);
				data.WorkSheet.Table.Rows.Add(row);
				
				mt=new MergeType(this.currentRow,this.currentColumn,this.currentRow,this.currentColumn+DataFieldCol.Count-1);
				data.WorkSheet.Merges.Add(mt);
				this.currentRow++;
			}
		}
		/// <summary>
		/// The header shows each field's ColumnName caption, while data rows look values up by
		/// Name.
		/// </summary>
		protected void PrintColumns()
		{
			TableRowType row=new TableRowType();
			row.RowNumber=this.currentRow;
			row.Height=CELL_HEIGHT;
			foreach (DataField df in DataFieldCol) 
			{
				TableCellType cell=new TableCellType();
				cell.LeftBorder = 1;
				cell.TopBorder = 1;
				cell.Value=df.ColumnName;
				cell.Align=AlignStyle.Center;
				cell.BgColorIndex  = ColorHelper.GetColorIndex("#00CCFF");
				//设置字体
				FontType font=new FontType();
				font.FaceName="宋体";
				font.Height=-12;
				font.Weight=700;
				cell.FontIndex=GetFontIndex(font);


				row.TableCells.Add(cell);
			}
			TableCellType emptycell=new TableCellType();
			emptycell.LeftBorder = 1;
			emptycell.TopBorder = 0;
			row.TableCells.Add(emptycell);
			data.WorkSheet.Table.Rows.Add(row);
			this.currentRow++;
		}
		protected void PrintDataRow(DataRowView drv)
		{
			TableRowType row=new TableRowType();
			row.Height=CELL_HEIGHT;
			row.RowNumber=this.currentRow;
			foreach (DataField df in DataFieldCol) 
			{
				string columnname=df.Name;
				TableCellType cell=new TableCellType();
				cell.LeftBorder = 1;
				cell.TopBorder = 1;
				
				string showvalue=string.Empty;		
				cell.FontIndex=data.WorkSheet.Properties.Default.TableCell.FontIndex;						
				switch(GetDataType(this.dataTable.Columns[columnname].DataType.ToString()))
				{
					case "string":
						cell.Align=AlignStyle.Left;
						cell.DataType=DataTypeType.Inlinestr;
						showvalue=drv[columnname].ToString();
						break;
					case "time":
						cell.Align=AlignStyle.Center;
						cell.DataType=DataTypeType.DateTime;
						// A DBNull value leaves the cell empty.
						if (drv[columnname]!=DBNull.Value) 
						{
							showvalue=((DateTime)drv[columnname]).ToString("yyyy-MM-dd");
						}
						break;
					case "number":
						cell.Align=AlignStyle.Right;
						cell.DataType=DataTypeType.Number;

						// DBNull becomes an empty string and leaves the cell blank; otherwise,
						// e.g., 1234567 shows as 1,234,567.
						string t_number=drv[columnname].ToString();
						if (t_number.Length > 0)
						{
							showvalue=Convert.ToInt64(t_number).ToString("#,##0");
						}

						break;
					case "decimal":
						cell.Align=AlignStyle.Right;
						cell.DataType=DataTypeType.Number;
						cell.Decimal=df.Decimal;

						string t_decimal=drv[columnname].ToString();
						if (t_decimal.Length > 0)
						{
							// The base format is six characters, so padding to 6+Decimal adds
							// Decimal zeros: Decimal 2 gives #,##0.00, and 1234.5 shows as
							// 1,234.50.
							string strFormat="#,##0.";
							strFormat=strFormat.PadRight(6+df.Decimal,'0');
							showvalue=Convert.ToDecimal(t_decimal).ToString(strFormat);
						}
						break;
					default:						
						cell.Align=AlignStyle.Center;
						cell.DataType=DataTypeType.String;
						showvalue=drv[columnname].ToString();
						
						break;
				}
				cell.Value=showvalue;

				row.TableCells.Add(cell);

			}
			TableCellType emptycell=new TableCellType();
			emptycell.LeftBorder = 1;
			emptycell.TopBorder = 0;
			row.TableCells.Add(emptycell);
			data.WorkSheet.Table.Rows.Add(row);
			this.currentRow++;

			// Sums are added after the row is written, to every group level at once; a null or
			// DBNull value counts as 0.
			foreach (string name in this.Group) 
			{
				ListDictionary ld=(ListDictionary)this.CalcList[name];
				foreach (string fdname in this.Calc) 
				{
					decimal i_calc=0;
					decimal i_group=0;
					object o_group = drv[fdname];
					if (o_group != null && o_group != DBNull.Value) 
					{
						i_calc = Convert.ToDecimal(o_group);			
					}

					// Parsing the string form accepts both the starting int 0 and later decimal
					// sums.
					i_group = decimal.Parse(ld[fdname].ToString());
					ld[fdname]= i_group + i_calc;			

				}
			}
			foreach (string fdname in this.Calc) 
			{
				decimal i_calc=0;
				decimal i_sum=0;
				object o_sum = drv[fdname];
				if (o_sum != null && o_sum != DBNull.Value) 
				{
					i_calc = Convert.ToDecimal(o_sum);			
				}

				i_sum = decimal.Parse(this.TotalCalc[fdname].ToString());
				this.TotalCalc[fdname]= i_sum + i_calc;			
			}

		}
		/// <summary>
		/// Decides which subtotal rows to write before drv by comparing its group values with those
		/// of the previous row.
		/// </summary>
		protected void PrintGroupRow(DataRowView drv)
		{
			NameValueCollection GroupCurrent = new NameValueCollection();
			foreach (string name in this.Group) 
			{
				//取得分组字段的值
				if (drv != null) 
				{
					string cval = drv[name].ToString();
					if (isfirstrow) 
					{
						this.CompPre[name] = cval;
					}
					else 
					{
						this.CompPre[name] = this.CompCur[name];
					}
					this.CompCur[name] = cval;
				}
				GroupCurrent.Add(name, name);
			}
			// The first row only fills CompPre and CompCur, since no group has ended yet.
			if (isfirstrow) 
			{
				isfirstrow = false;
				return ;
			}

			if (drv != null) 
			{
				// Checks groups outermost first, removing unchanged leading groups and stopping at
				// the first change. With groups A, B, C and only B changed, subtotals go to B and
				// C; if none changed, none is written.
				foreach (string name in this.Group) 
				{
					string prestr = this.CompPre[name];
					string curstr = this.CompCur[name];
					if (prestr != curstr) 
					{
						this.CompPre[name] = curstr;
						break;
					}
					else 
					{
						GroupCurrent.Remove(name);
					}
				}
			}

			// Writes innermost subtotals first by walking GroupCurrent backwards, whose values
			// equal the group names. Labels are padded to width i*2+2, so a three-character label
			// gets three leading spaces at i=2 and one at i=1.
			for (int i=GroupCurrent.Count; i > 0 ; i--)
			{
				string name = GroupCurrent[i-1];
				ListDictionary ld=(ListDictionary)this.CalcList[name];

				// DataFieldCol is indexed by field name here to fetch the caption.
				string totalstr = this.DataFieldCol[name].ColumnName;

				if (Calc.Count > 0) 
				{
					totalstr = totalstr + "小计";
				}
				totalstr=totalstr.PadLeft(i*2+2,' ');

				this.PrintTotalRow(totalstr, ld); 
			}
			
			// The grand total is written only at the end and only when at least one field is
			// summed.
			if (drv==null && Calc.Count>0) 
			{
				this.PrintTotalRow("  合  计  ", this.TotalCalc); 
			}
		}

		/// <summary>
		/// Writes a label row with the sums from totalList and sets each printed sum to 0, which
		/// restarts that group's totals for the next group.
		/// </summary>
		protected void PrintTotalRow(string totalstr,ListDictionary totalList)
		{
			int colseq = 0;
			TableRowType row = new TableRowType();
			row.Height = CELL_HEIGHT;
			row.RowNumber = this.currentRow;
			this.currentRow++;
			foreach (DataField df in DataFieldCol) 
			{
				TableCellType cell = new TableCellType();
				cell.BgColorIndex  = ColorHelper.GetColorIndex("#99CCFF");
				cell.Transparent   = false;
				cell.LeftBorder = 1;
				cell.TopBorder = 1;
				
				// The label fills the first column, so a summed field placed first shows no total.
				if (colseq == 0) 
				{
					cell.Value = totalstr;
					cell.Align = AlignStyle.Left;
				}
				else if (df.NeedCalc && !df.GroupBy) 
				{
					string t_calc="0";
					// Only number and decimal columns match, the same types DoWithDV put in Calc,
					// so totalList holds a key for every field handled here.
					switch(GetDataType(this.dataTable.Columns[df.Name].DataType.ToString()))
					{
						case "number":
							cell.Align = AlignStyle.Right;
							cell.DataType = DataTypeType.Number;
							
							t_calc=totalList[df.Name].ToString();
							if (t_calc.Length > 0)
							{
								cell.Value = Convert.ToInt64(t_calc).ToString("#,##0");
							}
							totalList[df.Name]=0;
							break;

						case "decimal":
							cell.Align = AlignStyle.Right;
							cell.DataType = DataTypeType.Number;							
							
							string strFormat="#,##0.";
							strFormat=strFormat.PadRight(6+df.Decimal,'0');
							t_calc=totalList[df.Name].ToString();
							if (t_calc.Length > 0) 
							{
								cell.Value = Convert.ToDecimal(t_calc).ToString(strFormat);
							}
							totalList[df.Name]=0;
							break;
					}
				}
				colseq++;
				row.TableCells.Add(cell);
			}
			TableCellType emptycell=new TableCellType();
			emptycell.LeftBorder = 1;
			emptycell.TopBorder = 0;
			row.TableCells.Add(emptycell);
			data.WorkSheet.Table.Rows.Add(row);
		}

		/// <summary>
		/// Searches the worksheet font table for a font with the same face, height, weight, italic,
		/// underline and strike-out; it appends the font only when none matches, so identical fonts
		/// share one entry.
		/// </summary>
		private int GetFontIndex(FontType Font)
		{
			FontCollectionType fnts = this.data.WorkSheet.Fonts;
			int Result = -1;
			for (int Index = 0; Index < fnts.Count; Index++)
			{
				FontType Item = fnts[Index];
				if ((Item.Italic == Font.Italic) && (Item.FaceName == Font.FaceName) && 
					(Item.Height == Font.Height) && (Item.Weight == Font.Weight) && 
					(Item.StrikeOut == Font.StrikeOut) && (Item.Underline == Font.Underline))
				{
					Result = Index;
					break;
				}
			}
			if (Result < 0)
			{
				// The index returned by Add becomes the new font's position.
				Result = fnts.Add(Font);
			}
			return Result;			
		}
	}
}
