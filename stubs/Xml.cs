// Stands in for the maker's Brarovo framework: XML helpers (Brarovo.Framework.Xml) and XML
// deserialization (Brarovo.Framework.Common.XmlSerialization), handed on to System.Xml.
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

using Brarovo.Framework.Common.XmlSerialization.DeserializationContexts;

namespace Brarovo.Framework.Xml
{
  public static class XmlHelper
  {
    /// <summary>
    /// The attribute's value as T (invariant culture), or defaultValue when the attribute is missing.
    /// </summary>
    public static T GetAttrValue<T>(XmlNode node, string name, T defaultValue)
    {
      XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
      if (attribute == null)
        return defaultValue;
      return (T)Convert.ChangeType(attribute.Value, typeof(T), CultureInfo.InvariantCulture);
    }

    public static bool CheckAttr(XmlNode node, string name)
    {
      return node.Attributes != null && node.Attributes[name] != null;
    }

    public static void SetAttribute(XmlNode node, string name, string value)
    {
      XmlAttribute attribute = node.Attributes[name] ?? node.Attributes.Append(node.OwnerDocument.CreateAttribute(name));
      attribute.Value = value;
    }

    /// <summary>
    /// The child element of that name, created if missing.
    /// </summary>
    public static XmlNode SetNode(XmlNode parent, string name)
    {
      return parent.SelectSingleNode(name) ?? parent.AppendChild(parent.OwnerDocument.CreateElement(name));
    }

    public static void Save(XmlDocument doc, string fileName)
    {
      doc.Save(fileName);
    }
  }
}

namespace Brarovo.Framework.Common.XmlSerialization.DeserializationContexts
{
  public class DeserializationContext
  {
  }
}

namespace Brarovo.Framework.Common.XmlSerialization
{
  public static class Serializer
  {
    public static object Deserialize(Type type, XmlReader reader, DeserializationContext context, bool closeReader)
    {
      try
      {
        return new XmlSerializer(type).Deserialize(reader);
      }
      finally
      {
        if (closeReader)
          reader.Close();
      }
    }
  }
}
