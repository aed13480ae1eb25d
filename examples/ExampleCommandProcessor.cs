using System.Text;

using Brarovo.Framework.Common;

namespace Brarovo.Integration.Examples
{
  /// <summary>
  /// A command processor: answers the HTTP commands of its factory on the URLs of its settings.
  /// </summary>
  public sealed class ExampleCommandProcessor : BaseCommandProcessor
  {
    public override string DisplayName { get { return "Example command processor"; } }

    public override void Register()
    {
      var factory = new BaseCommandFactory();
      factory.RegisterCommand("Echo", typeof(EchoCommand));
      factory.RegisterCommand("Sum", typeof(SumCommand));
      HttpDispatcher.SetCommandFactory(factory);
      HttpDispatcher.SetCommandProcessor(this);
    }

    public override void Exec(BaseHttpCommand command)
    {
      var bytes = Encoding.UTF8.GetBytes(((IAnsweringCommand)command).Answer());
      var response = command.ListenerContext.Response;
      response.ContentType = "text/plain; charset=utf-8";
      response.ContentLength64 = bytes.Length;
      response.OutputStream.Write(bytes, 0, bytes.Length);
      response.OutputStream.Close();
    }

    /// <summary>
    /// Requests are answered as they come; there is no long operation to cancel.
    /// </summary>
    public override void Cancel()
    {
    }

    protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
    {
      RemotingHelper.RegisterSingletonObjectLight(this, RemotingHelper.GetChannelName(typeof(IPlugin).Name, pluginId));
    }
  }
}
