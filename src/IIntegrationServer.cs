namespace Brarovo.Integration
{
    /// <summary>
    /// Identifies the hosting server to remote callers.
    /// </summary>
    public interface IIntegrationServer
    {
        /// <summary>
        /// Возвращает псевдоним сервера.
        /// </summary>
        string Name { get; }        
    }
}
