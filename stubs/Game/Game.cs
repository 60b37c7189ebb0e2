// Stand-in for the games (Magestorm, Splatterball, Spellbinder), which are not on this machine:
// the patch stand-in serves it under each game's executable name. It only tells that it was
// started and from which folder, on the console and in started.txt in that folder.
using System;
using System.IO;

public static class Game
{
    public static void Main()
    {
        var message = $"{AppDomain.CurrentDomain.FriendlyName} started in {Environment.CurrentDirectory}";

        Console.WriteLine(message);
        File.WriteAllText("started.txt", message);
    }
}
