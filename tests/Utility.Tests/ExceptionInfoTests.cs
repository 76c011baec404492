/*
 * Checks the text ExceptionInfo builds for a chained exception and for one never thrown. Also
 * checks two extension helpers: TrySelect, which skips items whose selector throws and reports
 * each failure, and ToEnum on JSON tokens.
 */
using System;
using System.Linq;
using Gardezo.UtilityCommon;
using Newtonsoft.Json.Linq;

namespace Utility.Tests;

public class ExceptionInfoTests
{
    [Fact]
    public void Text_puts_the_inner_exception_first()
    {
        Exception caught;
        try
        {
            // Both exceptions are really thrown so each carries a stack trace and target site.
            try { throw new InvalidOperationException("inner fault"); }
            catch (Exception inner) { throw new ApplicationException("outer fault", inner); }
        }
        catch (Exception e) { caught = e; }

        var text = new ExceptionInfo(caught).ToString();

        // The inner exception is written first, under its own heading, before the outer one.
        Assert.StartsWith(Environment.NewLine + "Inner Exception:", text);
        Assert.True(text.IndexOf("inner fault") < text.IndexOf("Outer Exception:"));
        Assert.True(text.IndexOf("Outer Exception:") < text.IndexOf("outer fault"));
        Assert.Contains("Exception Type:        System.ApplicationException", text);
        // The target site is the method that threw the outer exception, which here is this test
        // method.
        Assert.Contains("Exception Target Site: Text_puts_the_inner_exception_first", text);
    }

    [Fact]
    public void Never_thrown_exception_has_unknown_site_and_no_stack()
    {
        var info = new ExceptionInfo(new Exception("plain"));
        // With no throw there is no stack, so TargetSite falls back to "Unknown" and StackTrace is
        // empty.
        Assert.Equal("Unknown", info.TargetSite);
        Assert.Equal("", info.StackTrace);
        Assert.Null(info.InnerExceptionInfo);
        Assert.DoesNotContain("Blocking Stack Trace", info.ToString());
    }
}

public class ExtensionTests
{
    private enum Colour { Red, Green }

    [Fact]
    public void TrySelect_drops_items_whose_selector_throws()
    {
        var errors = 0;
        // "x" makes int.Parse throw, so the error callback runs once and that item is left out.
        // The others keep their order.
        var result = new[] { "1", "x", "3" }.TrySelect(int.Parse, _ => errors++).ToList();
        Assert.Equal(new[] { 1, 3 }, result);
        Assert.Equal(1, errors);
    }

    [Fact]
    public void ToEnum_parses_names_and_refuses_unknown_ones()
    {
        Assert.Equal(Colour.Green, JToken.FromObject("Green").ToEnum<Colour>());
        Assert.Throws<ArgumentException>(() => JToken.FromObject("Blue").ToEnum<Colour>());
        // A null token is refused the same way as an unknown name.
        Assert.Throws<ArgumentException>(() => JValue.CreateNull().ToEnum<Colour>());
        // With a fallback given, an unknown name returns the fallback instead of throwing.
        Assert.Equal(Colour.Red, JToken.FromObject("Blue").ToEnum(Colour.Red));
    }
}
