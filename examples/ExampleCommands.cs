using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Serialization;

namespace Brarovo.Integration.Examples
{
  /// <summary>
  /// What the example commands give ExampleCommandProcessor.Exec to write back.
  /// </summary>
  public interface IAnsweringCommand
  {
    string Answer();
  }

  /// <summary>
  /// GET …/Echo?a=1&amp;b=2 answers each query parameter on a line of its own.
  /// </summary>
  public sealed class EchoCommand : ParametrizedHttpCommand, IAnsweringCommand
  {
    public EchoCommand(HttpListenerContext listenerContext) : base(listenerContext)
    {
    }

    public string Answer()
    {
      return string.Concat(HttpParams.Select(p => p.Key + "=" + p.Value + "\n"));
    }
  }

  [XmlRoot("numbers")]
  public class Numbers
  {
    [XmlElement("n")]
    public List<decimal> Items { get; set; }
  }

  /// <summary>
  /// POST …/Sum with &lt;numbers&gt;&lt;n&gt;1&lt;/n&gt;&lt;n&gt;2.5&lt;/n&gt;&lt;/numbers&gt; answers their sum.
  /// </summary>
  public sealed class SumCommand : XmlHttpCommand<Numbers>, IAnsweringCommand
  {
    public SumCommand(HttpListenerContext listenerContext) : base(listenerContext)
    {
    }

    public string Answer()
    {
      return Args.Items.Sum().ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
    }
  }
}
