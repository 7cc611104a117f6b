/*
 * Receives a command's lifecycle (start, then completion, failure or cancellation), percentage
 * progress with action text, and log lines by level.
 */
using System;

namespace WindowsInstaller
{
    public interface Report
    {
        void Started();
        void Completed();
        void Completed(string result);
        void Failed(string reason);
        void Cancelled();

        void Progress(ulong percents, string actionText, string actionDetailsText);

        void Log(int logLevel, string log);
        void LogInfo(string log);
        void LogWarning(string log);
        void LogError(string log);
    }
}
