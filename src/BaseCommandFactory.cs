/*
 * Maps HTTP command names to BaseHttpCommand subclasses and builds a new command object for each
 * request. Names are upper-cased on both registration and lookup, so matching ignores case, and
 * registering a name twice keeps the later type.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Brarovo.Framework.Common;

namespace Brarovo.Integration
{
  public class BaseCommandFactory : ICommandFactory
  {
    protected readonly LogWrapper logWrapper;

    public BaseCommandFactory()
    {
      logWrapper = new LogWrapper(GetType());
    }

    private readonly Dictionary<string, Type> registeredCommands = new Dictionary<string, Type>();

    public void RegisterCommand(string commandName, Type commandType)
    {
      if (commandType == null)
        throw new BrarovoException("CommandType must be defined");

      if (!commandType.IsSubclassOf(typeof(BaseHttpCommand)))
        throw new BrarovoException(
          string.Format("CommandType '{0}' must be subclass of '{1}'",
                        commandType,
                        typeof (BaseHttpCommand)));

      // A null commandName throws here, after both type checks have passed.
      commandName = commandName.ToUpper();
      if (registeredCommands.ContainsKey(commandName))
        registeredCommands[commandName] = commandType;
      else
        registeredCommands.Add(commandName, commandType);
      logWrapper.Log.Info(string.Format("Register command type '{0}' for method '{1}'", commandType, commandName));
    }

    public BaseHttpCommand CreateCommand(string commandName, HttpListenerContext listenerContext)
    {
      commandName = commandName.ToUpper();
      // Activator passes the listener context to the type's constructor, so each registered type
      // needs a public constructor taking HttpListenerContext or creation throws. An unknown name
      // gives null, which HttpDispatcher answers with a 404 or the DUMPREQUEST dump.
      if (registeredCommands.ContainsKey(commandName))
        return (BaseHttpCommand) Activator.CreateInstance(registeredCommands[commandName], listenerContext);
      return null;
    }

  }
}
