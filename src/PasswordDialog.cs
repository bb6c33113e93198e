/*
 * Prompts for an archive password in a masked box, with a checkbox that unmasks it. Ask returns
 * the text untrimmed (or "" if null) when ShowAsync reports true, and null otherwise, so callers
 * can tell a cancel from an empty password.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using System;
using System.Threading.Tasks;
using SystemIO = System.IO;

namespace ArchivePro
{
  public class PasswordDialog : ArchivePro.Dlg
  {
    private readonly TextBox pw;
    internal PasswordDialog(string name, bool wrong) : base(Lang.T("Mot de passe"))
    {
      // When wrong is true, an extra sentence is placed before the prompt.
      TextBlock msg = new TextBlock { Text = (wrong ? Lang.T("Mot de passe incorrect. ") : "") + Lang.T("Mot de passe pour l'archive « {0} » :", name), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
      Row(null, msg);
      pw = Box(340);
      pw.PasswordChar = '•';
      Row(null, pw);
      CheckBox show = Chk(Lang.T("Afficher le mot de passe"), false);
      // A PasswordChar of '\0' shows the characters as typed; the bullet masks them again.
      show.IsCheckedChanged += (s, e) => pw.PasswordChar = show.IsChecked == true ? '\0' : '•';
      Row(null, show);
      Buttons("OK", "");
      Opened += (s, e) => { pw.Focus(); };
    }
    public static async Task<string> Ask(Window o, string name, bool wrong)
    {
      PasswordDialog d = new PasswordDialog(name, wrong);
      bool ok = await d.ShowAsync(o);
      return ok ? (d.pw.Text ?? "") : null;
    }
  }
}
