/*
 * Writes a line to the console in a color set by the kind of message: gray for info, red for
 * errors, yellow for warnings and green for success. Each method changes Console.ForegroundColor
 * only when it differs and never restores it, so later plain console writes keep the last color.
 */
using System;
using DravaZo;
using DravaZo.Routing;

using Newtonsoft.Json;

class ColorConsole
{
    public static void WriteInfo(string text)
    {
        if (Console.ForegroundColor != ConsoleColor.Gray)
            Console.ForegroundColor = ConsoleColor.Gray;

        Console.WriteLine(text);
    }


    public static void WriteError(string text)
    {
        if (Console.ForegroundColor != ConsoleColor.Red)
            Console.ForegroundColor = ConsoleColor.Red;

        Console.WriteLine(text);
    }


    public static void WriteWarning(string text)
    {
        if (Console.ForegroundColor != ConsoleColor.Yellow)
            Console.ForegroundColor = ConsoleColor.Yellow;

        Console.WriteLine(text);
    }


    public static void WriteSuccess(string text)
    {
        if (Console.ForegroundColor != ConsoleColor.Green)
            Console.ForegroundColor = ConsoleColor.Green;

        Console.WriteLine(text);
    }
}
