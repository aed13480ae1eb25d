/*
 * Base for plugins that serve HTTP commands. The shared listener is initialised on construction.
 * On Start, the subclass registers its commands before the listener is bound to the mapped URLs
 * and started.
 */
namespace Brarovo.Integration
{
  public abstract class BaseCommandProcessor : BasePlugin, ICommandProcessor
  {
    private readonly BaseCommandProcessorSettings settings = new BaseCommandProcessorSettings();

    protected BaseCommandProcessor()
    {
      HttpListenerWrapper.InitListener();
    }

    public override void Start()
    {
      base.Start();
      Register();
      // The URLs come from the mapping elements read by LoadSettings; if none were loaded, the
      // list is empty.
      HttpListenerWrapper.ConfigureListener(settings.GetListenerUrls());
      HttpListenerWrapper.StartListen();
    }

    /// <summary>
    /// Stops listening, then sets State to Stopped.
    /// </summary>
    public override void Stop()
    {
      HttpListenerWrapper.StopListen();
      base.Stop();
    }

    public abstract void Exec(BaseHttpCommand command);

    public abstract void Register();

    public override BasePluginSettings Settings { get { return settings; } }

    public override void LoadSettings(string settingsXml)
    {
      base.LoadSettings(settingsXml);
      settings.Load(settingsXml);
    }
  }   
}
