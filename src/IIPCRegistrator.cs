/*
 * Registers a plugin by its numeric ID, returning it as an IPlugin, and unregisters it by the same
 * ID.
 */
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Contexts;
using Brarovo.Framework.Common;


namespace Brarovo.Integration
{
    public interface IIPCRegistrator
    {
        IPlugin Register( int pluginId );
        void Unregister(int pluginId);
    }
}
