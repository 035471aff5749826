/*
 * Maps a chart dataset to and from XML: a "dataset" root holds a title, an instance ID, a dash
 * flag and a "rows" list of "r" rows, and each row holds "f" fields with "ft" and "v" attributes.
 * Rows and fields are stored in ArrayLists and exposed as arrays.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
namespace ChartsDN
{
	[XmlRoot("dataset")]
	public class PADataSet
	{
		[XmlArrayItem(ElementName="r", Type=typeof(PARow)), XmlArray(ElementName="rows")]
		public PARow[] Rows
		{
			get
			{
				// Each get builds a new array, so replacing its slots leaves the stored list
				// unchanged.
				PARow[] a = new PARow[rows.Count];
				rows.CopyTo(a);
				return a;
			}
			set
			{
				// Assigning null is ignored and keeps the current rows.
				if (value==null) return;
				rows.Clear();
				foreach(PARow r in value) rows.Add(r);
			}
		}
		ArrayList rows = new ArrayList();
	
		[XmlElement("title")]
		public string dataSetTitle;
	
		[XmlElement("instanceID")]
		public string dataSetInstanceID;
	
		[XmlElement("useDash")]
		public bool bUseDashes;
	
		public PADataSet() {}
	}
	public class PARow
	{
		public PARow(){}
		ArrayList fieldList = new ArrayList();
		/// <summary>
		/// The getter copies and the setter ignores null, the same way Rows does.
		/// </summary>
		[XmlElement("f")]public PAField[] Fields { get{ PAField[] tmpFields = new PAField[fieldList.Count];fieldList.CopyTo(tmpFields);return tmpFields;} set{if(value==null)return;fieldList.Clear();foreach(PAField tmpFld in value)fieldList.Add(tmpFld);} }
	}

	public class PAField
	{
		[XmlAttribute("ft")]
		public int dataType;
		[XmlAttribute("v")]
		public string val = "";
		
		public PAField(){}
	}
}
