using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Lists the brochures that ship in the app folder, for when the workspace page cannot open, and
/// opens the chosen one in the system's PDF viewer.
/// </summary>
internal sealed class OfflineCatalogue : Form
{
  // The six languages that the local site and the preview allow, with their names.
  private static readonly string[,] Languages = { { "en", "English" }, { "zh", "中文" }, { "ar", "العربية" }, { "es", "Español" }, { "fr", "Français" }, { "pt", "Português" } };
  private readonly ListBox brochures;
  public OfflineCatalogue(string assets)
  {
    Text = "Daldetra catalogue";
    StartPosition = FormStartPosition.CenterParent;
    ClientSize = new Size(360, 300);
    MinimizeBox = MaximizeBox = false;
    ShowInTaskbar = false;
    BackColor = DaldetraWindow.Surface;
    ForeColor = DaldetraWindow.Gold;
    brochures = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = DaldetraWindow.Surface, ForeColor = DaldetraWindow.Gold, Font = new Font("Segoe UI", 11f), IntegralHeight = false };
    for (int i = 0; i < Languages.GetLength(0); i++)
    {
      string file = Path.Combine(assets, "assets", "brochures", Languages[i, 0] + ".pdf");
      if (File.Exists(file)) { brochures.Items.Add(new Brochure { Name = Languages[i, 1], File = file }); }
    }
    Button open = new Button { Dock = DockStyle.Bottom, Height = 45, Text = "Open brochure", FlatStyle = FlatStyle.Flat, BackColor = DaldetraWindow.TitleSurface, ForeColor = DaldetraWindow.Gold };
    open.FlatAppearance.BorderSize = 0;
    open.Click += delegate { OpenSelected(); };
    brochures.DoubleClick += delegate { OpenSelected(); };
    Controls.Add(brochures);
    Controls.Add(open);
    if (brochures.Items.Count > 0) { brochures.SelectedIndex = 0; }
  }
  private void OpenSelected()
  {
    Brochure chosen = brochures.SelectedItem as Brochure;
    if (chosen == null) { return; }
    Process.Start(new ProcessStartInfo(chosen.File) { UseShellExecute = true });
  }
  private sealed class Brochure
  {
    public string Name;
    public string File;
    public override string ToString() { return Name; }
  }
}
