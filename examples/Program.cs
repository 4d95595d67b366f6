/*
 * Runs the Layouter library's interval tree, two-faced stream and navigator context menu once each
 * from a console entry point, printing each result. The three parts are independent. The tree
 * holds instruments by horizontal extent. The stream is written as a .NET Stream and read back as
 * a COM IStream. The menu needs a navigator window registered in the shared service provider
 * before its click can show it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using torneTec.Runtime.Utility;
using torneTec.Visualization.Instruments.Navigator;
using torneTec.Visualization.Layouter;
using torneTec.Visualization.Layouter.Navigator;

namespace LayouterExample
{
    /// <summary>
    /// Uses each part of the Layouter library once and prints what came back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Interval tree: three top-level instruments and one child, stored by their horizontal extent.
            var topLevel = new InstrumentList();
            var gauge = new InstrumentCore(1);
            var plotter = new InstrumentCore(2);
            var lamp = new InstrumentCore(3);
            topLevel.Add(gauge);
            topLevel.Add(plotter);
            topLevel.Add(lamp);
            var needle = new InstrumentCore(4);
            // The list is not kept, but adding needle to a list owned by plotter makes needle
            // plotter's child, so the ordered Stab leaves it out unless the fourth argument asks
            // for children.
            new InstrumentList(plotter).Add(needle);

            var tree = new IntervalTree<InstrumentCore>();
            tree.Insert(new Interval(0, 100), gauge);
            tree.Insert(new Interval(80, 300), plotter);
            tree.Insert(new Interval(120, 160), needle);
            tree.Insert(new Interval(400, 450), lamp);
            // Each interval stops one below its second number, and the query overlaps gauge,
            // plotter and needle but not lamp, so this prints 1, 2 and 4 in no fixed order.
            Console.WriteLine("Stab(90, 150): " + string.Join(", ", tree.Stab(90, 150).Select(i => i.UniqueID)));
            Console.WriteLine("ordered Stab(0, 500): " + string.Join(", ", tree.Stab(0, 500, true).Select(p => p.Key + "=" + p.Value.UniqueID)));
            Console.WriteLine("ordered Stab(90, 150) with children: " + string.Join(", ", tree.Stab(90, 150, true, true).Select(p => p.Key + "=" + p.Value.UniqueID)));

            // Stream bridge: bytes written as a Stream, read back through the IStream face.
            var stream = new MultiAccessStream();
            stream.Write(new byte[] { 10, 20, 30 }, 0, 3);
            IStream comStream = stream;
            // Writing left the position at 3, so this seeks back: origin 0 counts from the start,
            // and a zero pointer asks for no new position back.
            comStream.Seek(0, 0, IntPtr.Zero);
            var buffer = new byte[8];
            // IStream.Read reports the byte count through unmanaged memory, so four bytes are
            // allocated, read after the call and freed; the count is 3 although the buffer holds
            // 8.
            var read = Marshal.AllocHGlobal(sizeof(int));
            comStream.Read(buffer, buffer.Length, read);
            var count = Marshal.ReadInt32(read);
            Marshal.FreeHGlobal(read);
            Console.WriteLine("IStream read " + count + " bytes: " + string.Join(", ", buffer.Take(count)));

            // Context menu: the host's navigator window and the instrument's node in it.
            ServiceProvider.Instance.AddService<IInstrumentNavigatorWindow>(new NavigatorWindow());
            gauge.NavigatorInfo = new InstrumentCoreNavigatorInfo(gauge) { NotificationSink = new NavigatorNode() };
            var menu = new ContextMenuStripInstrumentNavigator(gauge);
            Console.WriteLine("clicking \"" + menu.Items[0].Text + "\"");
            menu.Items[0].PerformClick();
            Console.WriteLine("instrument selected: " + gauge.Selected);
        }

        private sealed class NavigatorWindow : IInstrumentNavigatorWindow
        {
            public void ShowWindow()
            {
                Console.WriteLine("navigator window shown");
            }
        }

        private sealed class NavigatorNode : INavigatorNotificationSink
        {
            public void Select()
            {
                Console.WriteLine("navigator node selected");
            }
        }
    }
}
