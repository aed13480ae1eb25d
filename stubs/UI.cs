// Stands in for the maker's Brarovo framework: the property grid converter
// (Brarovo.Framework.Common.Crypto.PropertyGrid) and the HTML dump (Brarovo.Framework.UI.Common).
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Text;

namespace Brarovo.Framework.Common.Crypto.PropertyGrid
{
  /// <summary>
  /// Shows a child object as an expandable set of its properties.
  /// </summary>
  public class ChildObjectConverter : ExpandableObjectConverter
  {
  }
}

namespace Brarovo.Framework.UI.Common
{
  public static class ReflectionHelper
  {
    /// <summary>
    /// Appends a table of the object's public properties and their values; a getter that throws
    /// shows its error as the value.
    /// </summary>
    public static void DumpObjectToHtml(object obj, StringBuilder html)
    {
      html.Append("<table>");
      foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
      {
        if (property.GetIndexParameters().Length > 0)
          continue;
        object value;
        try
        {
          value = property.GetValue(obj, null);
        }
        catch (TargetInvocationException e)
        {
          value = e.InnerException.Message;
        }
        html.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", WebUtility.HtmlEncode(property.Name),
                          WebUtility.HtmlEncode(Convert.ToString(value)));
      }
      html.Append("</table>");
    }
  }
}
