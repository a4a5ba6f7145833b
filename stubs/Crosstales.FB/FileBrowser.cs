// Stand-in for the file browser plug-in (not the plug-in itself): a dialog prints its title and
// filters and reads the chosen path as the next line of standard input; an empty line cancels.
using System;
using System.Linq;

namespace Crosstales.FB
{
    public class ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string name, params string[] extensions)
        {
            Name = name;
            Extensions = extensions;
        }
    }

    public class FileBrowser
    {
        public static FileBrowser Instance { get; } = new FileBrowser();

        public string OpenSingleFile(string title, string directory, string defaultName, params ExtensionFilter[] extensions) =>
            Ask(title, string.Join("; ", extensions.Select(e => e.Name + " (" + string.Join(", ", e.Extensions) + ")")));

        public string SaveFile(string title, string directory, string defaultName, params string[] extensions) =>
            Ask(title + " as " + defaultName, string.Join(", ", extensions));

        static string Ask(string title, string filters)
        {
            Console.WriteLine(title + " [" + filters + "]: type a path, or an empty line to cancel");
            return Console.ReadLine()?.Trim() ?? "";
        }
    }
}
