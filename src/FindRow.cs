/*
 * Holds one search result for display: name, folder and size text as settable properties, plus a
 * public Tag field.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using I = Avalonia.Interactivity;

namespace ArchivePro;

public class FindRow
{
    public string Name { get; set; }
    public string Folder { get; set; }
    public string SizeText { get; set; }
    public string Tag;
}
