/*
 * WPF tree helpers that share no state and can be called in any order. One helper searches the
 * visual tree depth-first for a descendant of a type, optionally with a given name. Another looks
 * up a node by name in the logical tree. The third decodes a base64 string into a BitmapImage.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace SolvaRio.Installer.UI.Helpers;

public static class UIHelper
{
    /// <summary>
    /// The search is depth-first and pre-order: each child is checked before its next sibling, and
    /// a child that does not match has its whole subtree searched before moving on. The result is
    /// null when parent is null or nothing matches. With no childName, the first T found wins.
    /// </summary>
    public static T FindVisualChild<T>(DependencyObject parent, string childName = null)
        where T : DependencyObject
    {
        if (parent is null)
            return null;
        
        var foundChild = (T)null;
        var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        
        for (var i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is not T childType)
            {
                foundChild = FindVisualChild<T>(child, childName);

                if (foundChild is not null) break;

            }
            else if (!string.IsNullOrEmpty(childName))
            {
                // A T that is not a FrameworkElement, or whose Name differs, is not returned, but
                // its descendants are still searched. So a correctly named T nested inside another
                // T is still found.
                if (child is not FrameworkElement frameworkElement || frameworkElement.Name != childName)
                {
                    foundChild = FindVisualChild<T>(child, childName);

                    if (foundChild is not null) break;

                    continue;
                }

                foundChild = (T)child;
                break;
            }
            else
            {
                foundChild = (T)child;
                break;
            }
        }

        return foundChild;
    }

    public static T FindLogicalChild<T>(DependencyObject parent, string childName = null)
        where T : DependencyObject
    {
        // The type parameter plays no part in the lookup: FindLogicalNode matches by name only.
        // The as cast then gives null if the named node is some other type.
        return LogicalTreeHelper.FindLogicalNode(parent, childName) as T;
    }
    
    public static BitmapImage ConvertBase64ToBitmapImage(string base64EncodedImage)
    {
        if (base64EncodedImage is null) return null;

        var imageStream = new MemoryStream();
        // Null was handled above, so only non-null strings reach this point. Invalid base64 throws
        // FormatException here.
        var decodedImage = Convert.FromBase64String(base64EncodedImage);

        imageStream.Write(decodedImage);

        var convertedImage = new BitmapImage();
        convertedImage.BeginInit();

        // Rewind after writing so the image is read from the start of the decoded bytes rather
        // than from the end of the stream.
        imageStream.Seek(0, SeekOrigin.Begin);
        convertedImage.StreamSource = imageStream;

        convertedImage.EndInit();
        return convertedImage;
    }
}
