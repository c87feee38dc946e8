/*
 * Loads icons and images embedded as manifest resources in the running assembly, building each
 * resource name from a fixed prefix and throwing InvalidOperationException when no resource has
 * that name.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace AirClip.Tray;

internal static class IconResources
{
    public static Icon Load(string fileName)
    {
        var resourceName = "AirClip.Assets.Icons." + fileName;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Icon resource not found: " + resourceName);
        using var original = new Icon(stream);
        // The clone no longer depends on the stream or the loaded original, both of which are
        // disposed when the method returns.
        return (Icon)original.Clone();
    }

    public static Image LoadImage(string relativePath)
    {
        // Backslashes become dots, so "Images\\logo.png" is looked up as
        // "AirClip.Assets.Images.logo.png".
        var resourceName = "AirClip.Assets." + relativePath.Replace('\\', '.');
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Image resource not found: " + resourceName);
        using var original = Image.FromStream(stream);
        return (Image)original.Clone();
    }
}
