/*
 * Checks the navigator menu's single item in four cases. It selects an instrument and its
 * navigator node when both are wired up. It selects nothing when the sink, the navigator info or
 * the instrument itself is missing. It shows the registered navigator window only for a fully
 * wired instrument.
 */
using torneTec.Runtime.Utility;
using torneTec.Visualization.Instruments.Navigator;
using torneTec.Visualization.Layouter;
using torneTec.Visualization.Layouter.Navigator;
using Xunit;

namespace Layouter.Tests
{
    public class ContextMenuStripInstrumentNavigatorTests
    {
        [Fact]
        public void ClickShowsTheWindowOnceRegisteredAndSelectsNodeAndInstrument()
        {
            var node = new TestNode();
            var instrument = WithNavigatorInfo(node);
            var menu = new ContextMenuStripInstrumentNavigator(instrument);
            Assert.Equal("Select in Navigator", menu.Items[0].Text);
            // This test registers no window before this click, which shows that selection works
            // without one.
            menu.Items[0].PerformClick();
            Assert.True(node.Selected);
            Assert.True(instrument.Selected);

            var window = new TestWindow();
            ServiceProvider.Instance.AddService<IInstrumentNavigatorWindow>(window);
            var withoutSink = WithNavigatorInfo(null);
            new ContextMenuStripInstrumentNavigator(withoutSink).Items[0].PerformClick();
            Assert.False(withoutSink.Selected);

            var withoutInfo = new InstrumentCore(2);
            new ContextMenuStripInstrumentNavigator(withoutInfo).Items[0].PerformClick();
            Assert.False(withoutInfo.Selected);

            // A null instrument still yields a menu whose click neither throws nor shows the
            // window.
            new ContextMenuStripInstrumentNavigator(null).Items[0].PerformClick();
            Assert.False(window.Shown);

            // Clicking the menu built before registration now shows the window, so the window is
            // looked up at click time; the three failed clicks above never showed it.
            menu.Items[0].PerformClick();
            Assert.True(window.Shown);
        }

        /// <summary>
        /// Builds an instrument with navigator info whose sink may be null.
        /// </summary>
        private static InstrumentCore WithNavigatorInfo(INavigatorNotificationSink node)
        {
            var instrument = new InstrumentCore(1);
            instrument.NavigatorInfo = new InstrumentCoreNavigatorInfo(instrument) { NotificationSink = node };
            return instrument;
        }

        private sealed class TestWindow : IInstrumentNavigatorWindow
        {
            public bool Shown { get; private set; }

            public void ShowWindow()
            {
                Shown = true;
            }
        }

        private sealed class TestNode : INavigatorNotificationSink
        {
            public bool Selected { get; private set; }

            public void Select()
            {
                Selected = true;
            }
        }
    }
}
