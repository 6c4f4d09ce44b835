// Stand-in for the maker's platform: helpers over System.Xml. Nodes are looked up among the
// direct child elements by name; numbers and dates are written and read in XML (invariant) form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Britevex.Core
{
	/// <summary>
	/// Looks up child elements by exact name, skipping non-element nodes, and writes decimals and
	/// dates in invariant form. A missing child gives null or an empty string, and the decimal and
	/// date readers then throw on that empty text.
	/// </summary>
	public static class XmlHelper
	{
		// Null when the node has no such child.
		public static XmlNode FindNode(this XmlNode node, string name)
		{
			return Children(node, name).FirstOrDefault();
		}

		public static XmlNode FindNode(this XmlNode node, string name, bool mustExist)
		{
			XmlNode child = FindNode(node, name);
			if (child == null && mustExist)
				throw new BaseException("Не найден элемент «{0}» в элементе «{1}»", name, node.Name);
			return child;
		}

		public static XmlNodeList FindNodes(this XmlNode node, string name)
		{
			return new NodeList(Children(node, name).ToList());
		}

		public static XmlNode NextNode(this XmlNode node, string name)
		{
			for (XmlNode next = node.NextSibling; next != null; next = next.NextSibling)
				if (next.NodeType == XmlNodeType.Element && next.Name == name)
					return next;
			return null;
		}

		// The text of the child element, "" when there is none.
		public static string GetValue(XmlNode node, string name)
		{
			XmlNode child = FindNode(node, name);
			return child == null ? string.Empty : child.InnerText;
		}

		public static decimal GetDecimalValue(XmlNode node, string name)
		{
			return XmlConvert.ToDecimal(GetValue(node, name));
		}

		public static DateTime GetDateNoTimeValue(XmlNode node, string name)
		{
			return GetDateWTimeValue(node, name).Date;
		}

		public static DateTime GetDateWTimeValue(XmlNode node, string name)
		{
			return XmlConvert.ToDateTime(GetValue(node, name), XmlDateTimeSerializationMode.Unspecified);
		}

		// Null when the attribute is missing.
		public static string GetAttributeValue(this XmlNode node, string name)
		{
			XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
			return attribute == null ? null : attribute.Value;
		}

		public static decimal? GetAttributeNDecimal(this XmlNode node, string name)
		{
			string value = GetAttributeValue(node, name);
			return value == null ? (decimal?)null : XmlConvert.ToDecimal(value);
		}

		public static string ToDecimal(decimal value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static string ToDecimal(decimal value, int digits)
		{
			return Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, CultureInfo.InvariantCulture);
		}

		public static string ToDateNoTime(DateTime value)
		{
			return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		private static IEnumerable<XmlNode> Children(XmlNode node, string name)
		{
			return node.ChildNodes.Cast<XmlNode>().Where(child => child.NodeType == XmlNodeType.Element && child.Name == name);
		}

		private class NodeList : XmlNodeList
		{
			private readonly List<XmlNode> _nodes;

			public NodeList(List<XmlNode> nodes)
			{
				_nodes = nodes;
			}

			public override int Count { get { return _nodes.Count; } }

			public override XmlNode Item(int index)
			{
				return index >= 0 && index < _nodes.Count ? _nodes[index] : null;
			}

			public override IEnumerator GetEnumerator()
			{
				return _nodes.GetEnumerator();
			}
		}
	}
}
