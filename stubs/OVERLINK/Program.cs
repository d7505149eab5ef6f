// Stand-in for the OVERLINK desktop application, which is another program: a window titled
// OVERLINK that shows the arguments it was started with.
using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        Form form = new Form();
        form.Text = "OVERLINK";
        Label label = new Label();
        label.Dock = DockStyle.Fill;
        label.Text = "Argümanlar: " + string.Join(" ", args);
        form.Controls.Add(label);
        Application.Run(form);
    }
}
