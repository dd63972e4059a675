/*
 * Checks the Student plugin's methods directly and through example.Program.Main, which takes a
 * class name, a method name and arguments, prints the result and returns an exit code. Run
 * captures that output and code together so each call can be compared as a pair.
 */
using System;
using com.jalvanix.zmrunlib.appcom.plugin.testplugin;
using Xunit;

public class StudentTests
{
    [Fact]
    public void StudentMethodsAnswer()
    {
        var student = new Student();
        Assert.Equal("Hello", student.Hello());
        Assert.Equal("IamTom", student.SayHi("Tom"));
        Assert.Equal("IamAnn", Student.StaticSayHi("Ann"));
        // A direct call accepts the enum and returns 3 for Wednesday, though Main refuses this
        // argument type.
        Assert.Equal(3, student.TestNoSupport(DayOfWeek.Wednesday));
        var msg = Student.Test();
        Assert.True(msg.IsStatusOk());
        Assert.Equal("testplugin success", msg.MsgContent);
    }

    static (int, string) Run(params string[] args)
    {
        int code = 0;
        // The exit code is taken inside the lambda, since Capture gives back only the text.
        string output = ConsoleRun.Capture(() => code = example.Program.Main(args));
        return (code, output.Trim());
    }

    [Fact]
    public void ExampleConvertsArgumentsAndRefusesUnsupportedTypes()
    {
        Assert.Equal((0, "IamTom"), Run("Student", "SayHi", "Tom"));
        // A JSON object argument is turned into a hash, and the count of its two entries is
        // printed.
        Assert.Equal((0, "2"), Run("Student", "GetHashCount", "{\"a\":1,\"b\":2}"));
        // Message results are printed as JSON with status and msg fields.
        Assert.Equal((0, "{\"status\":\"ok\",\"msg\":\"testplugin success\"}"), Run("Student", "Test"));
        var (code, output) = Run("Student", "TestNoSupport", "Wednesday");
        Assert.Equal(1, code);
        Assert.Contains("DayOfWeek is not supported", output);
        // An unknown class or method ends with exit code 1.
        Assert.Equal(1, Run("NoSuchClass", "Hello").Item1);
        Assert.Equal(1, Run("Student", "NoSuchMethod").Item1);
    }
}
