using System;

namespace Brarovo.Integration
{
    /// <summary>
    /// Интерфейс для возможности прервать какие-либо долгие процессы по запросу с сервера
    /// </summary>
    public interface ICancellable
    {
        /// <summary>
        /// Lets the server interrupt a long-running operation, with or without waiting.
        /// </summary>
        void Cancel();

        IAsyncResult BeginCancel();

        void EndCancel(IAsyncResult asyncResult);
    }
}
