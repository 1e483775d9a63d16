using System;
using Xunit;

namespace ObdeTor.Addin.Tests
{
    [Collection("addin")]
    public sealed class StartTests
    {
        private readonly AddinHost _host;

        public StartTests(AddinHost host)
        {
            _host = host;
            _host.NewDeck();
        }

        [Fact]
        public void AlignLeftThroughTheAutomationObject()
        {
            var a = _host.Box("A", 120, 100, 50, 40);
            var b = _host.Box("B", 300, 200, 80, 40);
            _host.Select(a, b);

            Assert.True(_host.Ui(() => _host.Automation.Run("MacAlignLeft")));

            Assert.Equal(120f, a.Left);
            Assert.Equal(120f, b.Left);
        }
    }
}
