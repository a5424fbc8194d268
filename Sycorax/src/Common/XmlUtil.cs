/*
 * Reads typed values from XML attributes and child elements and falls back to a caller-supplied
 * default (or false) when the item is missing, empty or fails to parse, so callers never see a
 * parse exception.
 */
using System;
using System.Xml;
using System.Windows;

namespace Sycorax.Common
{
	public static class XmlUtil
	{
		/// <summary>
		/// Returns false with value 0 when the attribute is absent, empty or not a valid integer;
		/// e.g. WL="-600" gives true and -600, while WL="abc" gives false.
		/// </summary>
		public static bool TryGetIntAttributeValue(XmlReader reader, string name, out int value)
		{
			value = 0;
			try
			{
				string attr = reader.GetAttribute(name);
				if (string.IsNullOrEmpty(attr))
				{
					return false;
				}
				value = int.Parse(attr);
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		public static double GetDoubleValue(this XmlElement element, string tag, double defValue)
		{
			if (element == null) { return defValue; }

			// The indexer returns the first child element with this name, or null when there is
			// none.
			XmlElement subElm = element[tag];
			if (subElm == null) { return defValue; }

			double ret = defValue;
			try
			{
				ret = double.Parse(subElm.InnerText);
			}
			catch
			{
			}
			return ret;
		}

		public static int GetIntValue(this XmlElement element, string tag, int defValue)
		{
			if (element == null) { return defValue; }

			XmlElement subElm = element[tag];
			if (subElm == null) { return defValue; }

			int ret = defValue;
			try
			{
				ret = int.Parse(subElm.InnerText);
			}
			catch
			{
			}
			return ret;
		}

		public static string GetStringValue(this XmlElement element, string tag, string defValue)
		{
			if (element == null) { return defValue; }

			XmlElement subElm = element[tag];
			if (subElm == null) { return defValue; }

			string ret = defValue;
			try
			{
				ret = subElm.InnerText;
			}
			catch
			{
			}
			return ret;
		}

		public static bool GetBooleanValue(this XmlElement element, string tag, bool defValue)
		{
			// Passing null as the default lets an absent or empty element fall through to
			// defValue; bool.Parse accepts "True" or "false" in any case, and any other text keeps
			// defValue.
			string str = GetStringValue(element, tag, null);
			if (string.IsNullOrEmpty(str)) { return defValue; }

			bool ret = defValue;
			try
			{
				ret = bool.Parse(str);
			}
			catch
			{
			}
			return ret; 
		}



		public static Point GetPointValue(this XmlElement element, string tag, Point defValue)
		{
			string str = GetStringValue(element, tag, null);
			if (string.IsNullOrEmpty(str)) { return defValue; }

			var ret = new Point(defValue.X, defValue.Y);
			try
			{
				ret = Point.Parse(str);
			}
			catch
			{
			}
			return ret;
		}

	}

}
