// Does the loader's part: loads the mod from its assembly, with the stand-in game's scene, and
// runs it on the commands read from standard input, one a line (see the README).
using System;
using System.Globalization;
using Stubs;

var host = new Host(typeof(BluePrinceNotes.Core).Assembly);
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    // Blank lines and lines that start with '#' are skipped, so a command script can hold notes.
    if (line.Length == 0 || line.StartsWith('#')) continue;
    // Only the first space splits, so arg keeps the rest as typed (spaces included) for type,
    // compose and scene; a holds the same rest split into words.
    string[] w = line.Split(' ', 2);
    string arg = w.Length > 1 ? w[1] : "";
    string[] a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Numbers are read in the invariant culture, so "0.5" parses the same on every machine's
    // locale.
    float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    // A bad number, a missing argument or an unknown key name is reported, and reading goes on
    // with the next line.
    try
    {
        switch (w[0])
        {
            case "wait": host.Wait(F(0)); break;
            case "key": host.Key(a[0], a.Length > 1 ? F(1) : 0); break;
            case "type": host.Type(arg); break;
            case "compose": host.Compose(arg); break;
            case "move": host.Move(F(0), F(1)); break;
            case "click": host.Click(F(0), F(1)); break;
            case "drag": host.Drag(F(0), F(1)); break;
            case "wheel": host.Wheel(F(0)); break;
            case "focus": host.Focus(a[0] == "on"); break;
            case "day": host.Day(a[0] == "on"); break;
            case "menu": host.Menu(a[0] == "on"); break;
            // The last word is the frozen flag and the words before it form the state name:
            // "player QUICK FROZEN true" enters "QUICK FROZEN" with frozen true.
            case "player": host.Player(string.Join(' ', a[..^1]), bool.Parse(a[^1])); break;
            case "scene": host.Scene(arg); break;
            case "set": host.Set(a[0], a.Length > 1 ? string.Join(' ', a[1..]) : ""); break;
            case "show":
                foreach (var (x, y, text) in host.Show()) Console.WriteLine($"  {x,5} {y,5}  {text}");
                break;
            default: Console.WriteLine("unknown command: " + line); break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        Console.WriteLine($"bad command '{line}': {e.Message}");
    }
}
// At the end of input the mod gets OnApplicationQuit.
host.Quit();
