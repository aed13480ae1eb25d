/*
 * Maps command names to command types and builds a command for each incoming HTTP request.
 */
using System.Net;

namespace Brarovo.Integration
{
    public interface ICommandFactory
    {
        void RegisterCommand(string commandName, System.Type commandType);
        BaseHttpCommand CreateCommand(string commandName, HttpListenerContext listenerContext);
    }
}
