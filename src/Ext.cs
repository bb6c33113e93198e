/*
 * Lets an object be adjusted inline and then returned unchanged.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace ArchivePro;

public static class Ext
{
    public static T With<T>(this T o, Action<T> a) { a(o); return o; }
}
