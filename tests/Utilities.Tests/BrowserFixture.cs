using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Utilities.Tests
{
    /// <summary>
    /// One Chrome for a test class, opened as Engine.OpenBrowser opens it.
    /// </summary>
    public class BrowserFixture : IDisposable
    {
        public Browser.Browser Browser { get; } = new Browser.Browser();

        public BrowserFixture()
        {
            FacebookStandIn.Program.Start();
            Browser.Open(true, null, false, false, false);
        }

        public void Dispose()
        {
            Browser.Dispose();
        }
    }
}
