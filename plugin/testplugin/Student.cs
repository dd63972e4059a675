/*
 * Holds simple instance and static methods that return a fixed string, strings built from a name,
 * a count read from a ZmHash, a DayOfWeek's number and a success ZmReturnMsg.
 */
using System;
using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.plugin.testplugin;

public class Student
{
    public string Hello()
    {
        return "Hello";
    }

    public string SayHi(string name)
    {
        // The name is joined with no space, so "Bob" gives "IamBob".
        return $"Iam{name}";
    }

    public int GetHashCount(ZmHash hash)
    {
        return hash.Count;
    }

    public int TestNoSupport(DayOfWeek dayOfWeek)
    {
        // The cast gives the enum's underlying value, from Sunday as 0 to Saturday as 6.
        return (int)dayOfWeek;
    }

    public static string StaticSayHi(string name)
    {
        return $"Iam{name}";
    }

    public static ZmReturnMsg Test()
    {
        return ZmReturnMsg.OkMsg("testplugin success");
    }
}
