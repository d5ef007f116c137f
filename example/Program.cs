// The start: plays the engine's part for OrbitalManager, one command a line from standard input.
using System;
using System.IO;

public static class Program
{
    public static void Main()
    {
        Console.WriteLine("OrbitalManager: frames N | mouse X Y | down | up | scroll D | call METHOD [ARG] | slider NAME V | type TEXT | press new|edit N | press file|delete-file NAME | show");
        var scene = new Scene(Directory.GetCurrentDirectory(), Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null) scene.Execute(line);
    }
}
