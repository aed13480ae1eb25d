/*
 * Base for HTTP commands: it holds the non-null listener context of one request and by default
 * executes by handing itself to the processor's Exec, while Validate accepts every command.
 */
using System.Net;

using Brarovo.Framework.Common;

namespace Brarovo.Integration
{
  public abstract class BaseHttpCommand : IValidatable
  {
    protected BaseHttpCommand(HttpListenerContext listenerContext)
    {
      if (listenerContext == null)
        throw new BrarovoException("ListenerContext must be defined");
      ListenerContext = listenerContext;
    }

    public virtual void Exec(ICommandProcessor processor)
    {
      processor.Exec(this);
    }

    public HttpListenerContext ListenerContext { get; private set; }

    public bool Validate(out string error)
    {
      error = null;
      return true;
    }

  }
}
