using System;
using System.Windows.Forms;

// A stand-in for the PaintBrush app that setup.exe installs, which is another program: it only
// shows a window titled PaintBrush, so that an install has an app to unpack, shortcut and open.
internal static class Program {
    [STAThread]
    static void Main() {
        Application.Run(new Form { Text = "PaintBrush" });
    }
}
