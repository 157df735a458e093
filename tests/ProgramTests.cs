/*
 * Runs the program's entry point with standard input and output redirected and parses what it
 * prints. The output must be exactly 34 lines: the eleven reduced loads of each of the three runs
 * in order, then a time span.
 */
using System.Globalization;
using Xunit;

namespace CalibrationCalcs.Tests;

public class ProgramTests
{
    [Fact]
    public void MainPrintsEachReducedLoadRunByRunThenTheElapsedTime()
    {
        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        // A single empty line feeds whatever the program reads from standard input.
        Console.SetIn(new StringReader(Environment.NewLine));
        Console.SetOut(output);
        try
        {
            typeof(ASTME74CalibrationCalcs).Assembly.EntryPoint!.Invoke(null, new object[] { Array.Empty<string>() });
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }

        var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // 33 lines come from 3 runs of 11 loads, and the last line is the time span.
        Assert.Equal(34, lines.Length);
        double[] run = { 4000, 20000, 40000, 60000, 80000, 100000, 120000, 140000, 160000, 180000, 200000 };
        for (int i = 0; i < 33; i++)
            Assert.Equal(run[i % 11], double.Parse(lines[i], CultureInfo.CurrentCulture), 6);
        Assert.True(TimeSpan.TryParse(lines[33], out _));
    }
}
