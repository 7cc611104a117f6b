/*
 * Progress sink that takes a maximum, moves the value absolutely or by a delta, and labels the
 * current action and its details.
 */
using System;

namespace WindowsInstaller
{
    public interface ProgressCallback
    {
        void SetMaximum(Int64 value);
        void SetInverse(bool isInverse);
        void Reset();
        void ChangeValue(Int64 changeBy);
        void SetValue(Int64 progressValue);
        void SetAction(string action);
        void SetActionDetails(string actionDetails);
        void SetReport(Report report);
    }
}
