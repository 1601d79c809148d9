// Stand-in for the game (not its real code): a record of which of the game's own method bodies ran,
// so a test can tell whether a patch let the game's method through or skipped it.
using System.Collections.Generic;

public static class Calls
{
    public static readonly List<string> Made = new List<string>();

    public static void Add(string name) => Made.Add(name);

    public static int Count(string name) => Made.FindAll(n => n == name).Count;
}
