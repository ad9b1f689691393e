using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TELRERIX.LFrom
{
	/// <summary>
	/// Writes an LForm sheet as XML.
	/// </summary>
	public class LFormSerializer
	{
		/// <summary>
		/// Returns the whole sheet as one XML string. Its declaration says UTF-8, the encoding in
		/// which LFormPrint sends it.
		/// </summary>
		public string Serialize(LFormData data)
		{
			XmlSerializer serializer=new XmlSerializer(typeof(LFormData));
			MemoryStream stream=new MemoryStream();
			XmlTextWriter writer=new XmlTextWriter(stream,new UTF8Encoding(false));
			writer.Formatting=Formatting.Indented;
			serializer.Serialize(writer,data);
			writer.Flush();
			return Encoding.UTF8.GetString(stream.ToArray());
		}
	}
}
