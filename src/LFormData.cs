/*
 * Holds an LForm sheet as plain objects whose shape and attributes decide the XML that
 * XmlSerializer writes. LFormData wraps one WorkSheetType, which holds the default cell, the table
 * of column widths and rows of cells, the merged ranges and the font list. Every member starts
 * non-null, so a new sheet can be filled and written without setup. Optional row and cell values
 * pair a private field with a public bool named after the member plus "Specified", which
 * XmlSerializer reads to decide whether to write that member; each setter turns its flag on.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace TELRERIX.LFrom
{
	/// <summary>
	/// An LForm sheet: the model that LFormPrint fills and LFormSerializer writes as XML.
	/// </summary>
	public class LFormData
	{
		public WorkSheetType WorkSheet=new WorkSheetType();
	}

	public class WorkSheetType
	{
		public PropertiesType Properties=new PropertiesType();
		public TableType Table=new TableType();
		/// <summary>
		/// Written as a Merges element that wraps one Merge element per entry; Fonts below works
		/// the same way.
		/// </summary>
		[XmlArrayItem("Merge")]
		public MergeCollectionType Merges=new MergeCollectionType();
		[XmlArrayItem("Font")]
		public FontCollectionType Fonts=new FontCollectionType();
	}

	public class PropertiesType
	{
		public DefaultType Default=new DefaultType();
	}

	public class DefaultType
	{
		/// <summary>
		/// The sheet's default cell. Whatever a cell leaves unset is taken from here.
		/// </summary>
		public TableCellType TableCell=new TableCellType();
	}

	public class TableType
	{
		/// <summary>
		/// Starts empty rather than null, so an empty Cols element is still written; being an
		/// array, it has to be replaced to add columns.
		/// </summary>
		[XmlArrayItem("Col")]
		public ColDefType[] Cols=new ColDefType[0];
		[XmlArrayItem("Row")]
		public TableRowCollectionType Rows=new TableRowCollectionType();
	}

	public class ColDefType
	{
		[XmlAttribute]
		public int Width;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor, and the same holds for MergeType.
		/// </summary>
		public ColDefType()
		{
		}
		public ColDefType(int width)
		{
			Width=width;
		}
	}

	public class MergeType
	{
		[XmlAttribute]
		public int Row1;
		[XmlAttribute]
		public int Column1;
		[XmlAttribute]
		public int Row2;
		[XmlAttribute]
		public int Column2;

		public MergeType()
		{
		}
		public MergeType(int row1, int column1, int row2, int column2)
		{
			Row1=row1;
			Column1=column1;
			Row2=row2;
			Column2=column2;
		}
	}

	public class FontType
	{
		/// <summary>
		/// A null FaceName is left out, but the int and bool fields are always written, even when 0
		/// or false.
		/// </summary>
		[XmlAttribute]
		public string FaceName;
		[XmlAttribute]
		public int Height;
		[XmlAttribute]
		public int Weight;
		[XmlAttribute]
		public bool Italic;
		[XmlAttribute]
		public bool Underline;
		[XmlAttribute]
		public bool StrikeOut;
	}

	/// <summary>
	/// Enums are written by member name, such as Align="Center".
	/// </summary>
	public enum AlignStyle
	{
		Left,
		Center,
		Right
	}

	public enum DataTypeType
	{
		String,
		Number,
		DateTime,
		Inlinestr
	}

	/// <summary>
	/// A row. RowNumber is written only when it was set.
	/// </summary>
	public class TableRowType
	{
		[XmlAttribute]
		public int Height;

		private int _rowNumber;
		[XmlIgnore]
		public bool RowNumberSpecified;
		/// <summary>
		/// Assigning any value, 0 included, sets the flag, so RowNumber="0" is written; to drop the
		/// attribute again, set RowNumberSpecified back to false.
		/// </summary>
		[XmlAttribute]
		public int RowNumber
		{
			get {return _rowNumber;}
			set {_rowNumber=value; RowNumberSpecified=true;}
		}

		/// <summary>
		/// Unlike Cols, cells go straight inside the Row as repeated Cell elements, with no wrapper
		/// element.
		/// </summary>
		[XmlElement("Cell")]
		public TableCellCollectionType TableCells=new TableCellCollectionType();
	}

	/// <summary>
	/// A cell. Each value is written only when it was set, so that a cell which leaves it unset
	/// takes the sheet's default cell's value.
	/// </summary>
	public class TableCellType
	{
		/// <summary>
		/// A null Value is left out of the XML.
		/// </summary>
		[XmlAttribute]
		public string Value;

		private AlignStyle _align;
		[XmlIgnore]
		public bool AlignSpecified;
		[XmlAttribute]
		public AlignStyle Align
		{
			get {return _align;}
			set {_align=value; AlignSpecified=true;}
		}

		private int _leftBorder;
		[XmlIgnore]
		public bool LeftBorderSpecified;
		[XmlAttribute]
		public int LeftBorder
		{
			get {return _leftBorder;}
			set {_leftBorder=value; LeftBorderSpecified=true;}
		}

		private int _topBorder;
		[XmlIgnore]
		public bool TopBorderSpecified;
		[XmlAttribute]
		public int TopBorder
		{
			get {return _topBorder;}
			set {_topBorder=value; TopBorderSpecified=true;}
		}

		private int _fontIndex;
		[XmlIgnore]
		public bool FontIndexSpecified;
		[XmlAttribute]
		public int FontIndex
		{
			get {return _fontIndex;}
			set {_fontIndex=value; FontIndexSpecified=true;}
		}

		private int _bgColorIndex;
		[XmlIgnore]
		public bool BgColorIndexSpecified;
		[XmlAttribute]
		public int BgColorIndex
		{
			get {return _bgColorIndex;}
			set {_bgColorIndex=value; BgColorIndexSpecified=true;}
		}

		private bool _transparent;
		[XmlIgnore]
		public bool TransparentSpecified;
		[XmlAttribute]
		public bool Transparent
		{
			get {return _transparent;}
			set {_transparent=value; TransparentSpecified=true;}
		}

		private DataTypeType _dataType;
		[XmlIgnore]
		public bool DataTypeSpecified;
		[XmlAttribute]
		public DataTypeType DataType
		{
			get {return _dataType;}
			set {_dataType=value; DataTypeSpecified=true;}
		}

		private int _decimal;
		[XmlIgnore]
		public bool DecimalSpecified;
		[XmlAttribute]
		public int Decimal
		{
			get {return _decimal;}
			set {_decimal=value; DecimalSpecified=true;}
		}
	}

	/// <summary>
	/// XmlSerializer relies on the typed Add and indexer of each of these CollectionBase lists to
	/// know their element type and to fill them.
	/// </summary>
	public class TableRowCollectionType: CollectionBase
	{
		public int Add(TableRowType row)
		{
			return List.Add(row);
		}
		public TableRowType this[int index]
		{
			get {return (TableRowType)List[index];}
		}
	}

	public class TableCellCollectionType: CollectionBase
	{
		public int Add(TableCellType cell)
		{
			return List.Add(cell);
		}
		public TableCellType this[int index]
		{
			get {return (TableCellType)List[index];}
		}
	}

	public class MergeCollectionType: CollectionBase
	{
		public int Add(MergeType merge)
		{
			return List.Add(merge);
		}
		public MergeType this[int index]
		{
			get {return (MergeType)List[index];}
		}
	}

	/// <summary>
	/// The sheet's fonts. A cell refers to one by its index, which Add returns.
	/// </summary>
	public class FontCollectionType: CollectionBase
	{
		/// <summary>
		/// List.Add returns the new item's position, so with two fonts already added the next call
		/// returns 2.
		/// </summary>
		public int Add(FontType font)
		{
			return List.Add(font);
		}
		public FontType this[int index]
		{
			get {return (FontType)List[index];}
		}
	}
}
