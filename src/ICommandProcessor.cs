namespace Brarovo.Integration
{
    /// <summary>
    /// Коллбэк для обработчиков запросов
    /// </summary>
    public interface ICommandProcessor
    {
        /// <summary>
        /// Runs a command built from an HTTP request.
        /// </summary>
        void Exec(BaseHttpCommand command);

        void Register();
    }
}
