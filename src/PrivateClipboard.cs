/*
 * Builds a clipboard object holding Unicode text plus two named formats, each a four-byte zero
 * value. Copy places that object on the clipboard and passes true so the data stays after the app
 * exits.
 */
using System.IO;
using System.Windows;

namespace Finder;

/// <summary>Clipboard formatting that preserves names and hints to avoid cloud sync/history.</summary>
static class PrivateClipboard
{
    public static DataObject Create(string text)
    {
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
        return data;
    }

    public static void Copy(string text) => Clipboard.SetDataObject(Create(text), true);
}
