/*
 * Contract for a handler that receives a fatal error as an Exception.
 */
using System;

namespace WindowsInstaller
{
    public interface FatalErrorHandler
    {
        void OnFatalError(Exception error);
    }
}
