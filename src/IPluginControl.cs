/*
 * Lets an object hold a settable reference to an IPlugin.
 */
namespace Brarovo.Integration
{
    public interface IPluginControl
    {
        IPlugin Plugin { get; set; }
    }
}
