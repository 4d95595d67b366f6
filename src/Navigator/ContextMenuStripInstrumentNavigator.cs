/*
 * Builds a context menu with one resource-labelled item for an instrument. Clicking it opens the
 * instrument navigator window when that service is registered, then selects the instrument in the
 * navigator.
 */
using torneTec.Runtime.Utility;
using torneTec.Visualization.Instruments.Navigator;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace torneTec.Visualization.Layouter.Navigator
{
    public class ContextMenuStripInstrumentNavigator : ContextMenuStrip
    {
        private ToolStripMenuItem toolStripMenuItemSelectInNavigator;

        /// <summary>
        /// May be null. The click handler then does nothing.
        /// </summary>
        private readonly InstrumentCore instrument;

        public ContextMenuStripInstrumentNavigator(InstrumentCore instrument)
        {
            this.instrument = instrument;
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ContextMenuStripInstrumentNavigator));
            toolStripMenuItemSelectInNavigator = new ToolStripMenuItem();
            SuspendLayout();
            toolStripMenuItemSelectInNavigator.Name = "toolStripMenuItemSelectInNavigator";
            resources.ApplyResources(toolStripMenuItemSelectInNavigator, "toolStripMenuItemSelectInNavigator");
            toolStripMenuItemSelectInNavigator.Click += new EventHandler(toolStripMenuItemSelectInNavigator_Click);
            Items.AddRange(new ToolStripItem[] { toolStripMenuItemSelectInNavigator });
            resources.ApplyResources(this, "$this");
            ResumeLayout(false);

        }
        private void toolStripMenuItemSelectInNavigator_Click(object sender, EventArgs e)
        {
            if (instrument != null && instrument.NavigatorInfo != null)
            {
                InstrumentCoreNavigatorInfo navigatorInfo = instrument.NavigatorInfo;
                // Without a notification sink, the window is not shown and nothing is selected.
                if (navigatorInfo?.NotificationSink != null)
                {
                    // If no navigator window service is registered, nothing is shown, but
                    // selection still proceeds.
                    ServiceProvider.Instance.GetService<IInstrumentNavigatorWindow>()?.ShowWindow();

                    navigatorInfo.NotificationSink.Select();
                    navigatorInfo.Select();
                }
            }
        }
    }
}
