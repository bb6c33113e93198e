/*
 * Shows a labelled one-line text box prefilled with a value, focused and fully selected on open,
 * and hands back the trimmed text only when ShowAsync reports true.
 */
using System;
using Avalonia.Controls;

namespace ArchivePro
{
  // One-line input box.
  public class InputDialog : Dlg
  {
    private readonly TextBox t;
    internal InputDialog(string title, string label, string value) : base(title)
    {
      Row(null, new TextBlock { Text = label });
      t = Box(380);
      t.Text = value;
      Row(null, t);
      Buttons("OK", "");
      Opened += (s, e) => { t.Focus(); t.SelectAll(); };
    }
    public static async System.Threading.Tasks.Task<string> Ask(Window o, string title, string label, string value)
    {
      InputDialog d = new InputDialog(title, label, value);
      // A null Text becomes "", so null is returned only when the dialog was not accepted.
      return (await d.ShowAsync(o)) ? (d.t.Text ?? "").Trim() : null;
    }
  }
}
