using System;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// The start: builds and loads scene 0, runs its first frame, then reads commands one a line from
/// the file named as the first argument or from standard input, printing each answer. Ends on quit
/// or at the end of the input, quitting the application so the saves are written.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;

        SceneBuilder.Register();
        SceneBuilder.Start();
        EngineHost.Step(1);

        string line;
        while (!EngineHost.QuitRequested && (line = input.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            Console.WriteLine("> " + line.Trim());
            string answer = Commands.Run(line);
            if (answer.Length > 0)
            {
                Console.WriteLine(answer);
            }
        }

        if (!EngineHost.QuitRequested)
        {
            Application.Quit();
        }
        return 0;
    }
}
