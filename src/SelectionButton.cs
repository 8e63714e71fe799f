/*
 * A borderless, topmost form that sizes itself to one "+ Add" button. ShowAt stores the text and
 * shows the form at a screen point. A click hides the form before raising Chosen, so handlers can
 * still read Selection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class SelectionButton : Form {
  public event EventHandler Chosen;
  public string Selection { get; private set; }

  public SelectionButton(Icon icon) {
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.Manual;
    ShowInTaskbar = false;
    TopMost = true;
    AutoSize = true;
    AutoSizeMode = AutoSizeMode.GrowAndShrink;
    var add = new Button();
    add.Text = L.T("+ Toevoegen", "+ Add");
    // The icon is scaled down to 16×16 to fit beside the text.
    add.Image = new Bitmap(icon.ToBitmap(), 16, 16);
    add.TextImageRelation = TextImageRelation.ImageBeforeText;
    add.AutoSize = true;
    add.Click += delegate { HideButton(); if (Chosen != null) Chosen(this, EventArgs.Empty); };
    Controls.Add(add);
  }

  /// <summary>
  /// Returning true keeps focus in the program where the text was selected.
  /// </summary>
  protected override bool ShowWithoutActivation { get { return true; } }

  public void ShowAt(Point pt, string selection) {
    Selection = selection;
    Location = pt;
    Show();
  }

  public void HideButton() { Hide(); }
}
