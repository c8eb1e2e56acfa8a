/*
 * A two-method log: Info for events, and Error with an optional exception.
 */
using System;

namespace VideoConnect.Core.Logging
{
    /// <summary>Журнал программы.</summary>
    public interface ILog
    {
        void Info(string message);

        void Error(string message, Exception ex = null);
    }
}
