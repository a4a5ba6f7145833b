// Stand-in for the native share-sheet plug-in (not the plug-in itself): there is no share sheet
// here, so it logs what would be shared.
public static class NativeShare
{
    public static void Share(string body, string filePath, string url, string subject, string mimeType, bool chooser, string chooserText) =>
        UnityEngine.Debug.Log("Share " + mimeType + ": " + filePath);
}
