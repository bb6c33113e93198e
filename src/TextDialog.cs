/*
 * Builds a resizable monospace text viewer or editor: a grid whose first row holds the text box,
 * which takes all the spare height, and whose second row holds a right-aligned button bar. The
 * caller passes the text in and reads Editor.Text back after the dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ArchivePro
{
  // Small text viewing/editing dialog.
  public class TextDialog : Dlg
  {
    public readonly TextBox Editor;
    public TextDialog(string title, string text, bool edit) : base(title)
    {
      CanResize = true; SizeToContent = SizeToContent.Manual; Width = 600; Height = 460;
      Content = null;
      Grid g = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(14) };
      Editor = new TextBox { Text = text, IsReadOnly = !edit, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = Fonts.Mono, FontSize = 12.5 };
      ScrollViewer.SetHorizontalScrollBarVisibility(Editor, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
      ScrollViewer.SetVerticalScrollBarVisibility(Editor, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
      StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
      // In view mode this single button is also the cancel button, so both Escape and a click
      // close with true; in edit mode Escape triggers Annuler, which closes with false.
      Button ok = new Button { Content = edit ? Lang.T("Enregistrer") : Lang.T("Fermer"), Classes = { "accent" }, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center, IsCancel = !edit };
      ok.Click += (s, e) => Close(true);
      bar.Children.Add(ok);
      if (edit)
      {
        // The cancel button is created only in edit mode, so a viewer never offers a way to close
        // with false.
        Button cancel = new Button { Content = Lang.T("Annuler"), MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (s, e) => Close(false);
        bar.Children.Add(cancel);
      }
      Grid.SetRow(bar, 1);
      g.Children.Add(Editor);
      g.Children.Add(bar);
      Content = g;
    }
  }

}
