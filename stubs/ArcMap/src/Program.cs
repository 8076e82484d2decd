// Stand-in for the host program (ArcMap), which can't be had here. "ArcMap register <dll>" and
// "ArcMap unregister <dll>" do the installer's part; "ArcMap <map document>" opens the document in
// a window with the registered toolbars.
using System;
using System.Drawing;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.esriSystem;

namespace ArcMap
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args[0] == "register")
                Host.Register(args[1]);
            else if (args[0] == "unregister")
                Host.Unregister(args[1]);
            else
                Application.Run(new MainWindow(args[0]));
        }
    }

    /// <summary>
    /// The main window, titled with the map's name: the map's layers, and a button for each command
    /// of each registered toolbar. Closing it shuts the extensions down. A button shows its
    /// command's caption only: the command's Bitmap is a handle in an int, as in 32-bit ArcMap,
    /// which a 64-bit process can't turn back into the image.
    /// </summary>
    public class MainWindow : Form
    {
        public MxApplication App { get; private set; }
        public ToolStrip Toolbar { get; private set; }

        public MainWindow(string documentPath)
        {
            App = new MxApplication(MapDocument.Load(documentPath));
            IMap map = ((IMxDocument)App.Document).FocusMap;
            Text = map.Name;
            ClientSize = new Size(800, 360);
            var layers = new ListBox() { Dock = DockStyle.Fill };
            for (int i = 0; i < map.LayerCount; i++)
                layers.Items.Add(map.get_Layer(i).Name + (map.get_Layer(i).Visible ? "" : " (hidden)"));
            Controls.Add(layers);
            Toolbar = new ToolStrip();
            Controls.Add(Toolbar);
            App.hWnd = Handle.ToInt32();

            foreach (var toolbar in Host.Load(App))
            {
                Toolbar.Items.Add(new ToolStripLabel(toolbar.Key.Caption));
                foreach (ICommand command in toolbar.Value)
                    Toolbar.Items.Add(new ToolStripButton(command.Caption, null, (sender, e) => command.OnClick()) { ToolTipText = command.Tooltip, Tag = command });
            }
            UpdateButtons();
            Application.Idle += onIdle;
        }

        /// <summary>
        /// Each button is enabled as its command says; this runs whenever the window is idle.
        /// </summary>
        public void UpdateButtons()
        {
            foreach (ToolStripItem item in Toolbar.Items)
                if (item.Tag is ICommand)
                    item.Enabled = ((ICommand)item.Tag).Enabled;
        }

        private void onIdle(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Application.Idle -= onIdle;
            foreach (IExtension extension in App.Extensions)
                extension.Shutdown();
            base.OnFormClosed(e);
        }
    }
}
