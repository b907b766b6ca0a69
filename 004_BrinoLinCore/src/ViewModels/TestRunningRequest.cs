using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Request payload for <see cref="TestRunningViewModel"/>: the test to run plus the text shown while it
    /// runs, and, afterwards (once the window has closed), the Cancelled/Succeeded flags for the caller, who
    /// reads them back from this request.
    /// </summary>
    public class TestRunningRequest
    {
        /// <summary>
        /// Title and Heading are set at creation and shown without change notification, so they
        /// must be in place before navigating.
        /// </summary>
        public string Title { get; init; }

        public string Heading { get; init; }

        /// <summary>
        /// The test itself, run off the UI thread. Reports progress text and observes cancellation (Abort).
        /// </summary>
        public Func<IProgress<string>, CancellationToken, Task> Test { get; set; }

        /// <summary>True when the user aborted the test.</summary>
        public bool Cancelled { get; set; }

        /// <summary>True when the test completed successfully.</summary>
        public bool Succeeded { get; set; }
    }
}
