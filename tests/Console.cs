using System;
using System.IO;
using Xunit;

// The tests redirect the console and share the servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class ConsoleRun
{
    /// <summary>Runs the action with the given standard input and gives back what it printed.</summary>
    public static string Capture(Action action, string input = "")
    {
        TextWriter output = Console.Out, error = Console.Error;
        TextReader reader = Console.In;
        var written = new StringWriter();
        Console.SetOut(written);
        Console.SetError(written);
        Console.SetIn(new StringReader(input));
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
            Console.SetIn(reader);
        }
        return written.ToString();
    }
}
