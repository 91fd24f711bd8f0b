/*
 * Checks the parsing rules of the two stores and the byte text from P.Fmt.
 */
using System.IO;
using System.Linq;
using EvvoTec;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Size "x" reads as 0 and Auto "true" as False; lines with too few fields are skipped. Empty,
    /// 0 and -3 intervals become 5.
    /// </summary>
    [Fact]
    public void Stores_skip_short_lines_default_the_interval_and_read_Auto_only_from_1()
    {
        Env.Reset();
        Env.Write("conexoes.txt", "A\tdrive\tZ:\tx\t1", "B\tbox\tY:\t5\ttrue", "C\tbox\tX:\t5", "");
        Assert.Equal(new[] { "A:0:True", "B:5:False" }, P.Load().Select(c => c.Name + ":" + c.SizeGB + ":" + c.Auto));
        Env.Write("sincronizacao.txt", "A\tA\tEvvoTec\tL\t", "B\tB\tEvvoTec\tL\t0", "C\tC\tEvvoTec\tL\t-3", "D\tD\tEvvoTec\tL\t9", "E\tE\tEvvoTec\tL");
        Assert.Equal(new[] { "A:5", "B:5", "C:5", "D:9" }, SyncStore.Load().Select(j => j.Name + ":" + j.Interval));
    }

    /// <summary>
    /// 1536 bytes is 1.5 KB, printed as 2 KB; 2^60 bytes stays in PB as 1024.0.
    /// </summary>
    [Theory]
    [InlineData(1023L, "1023 B")]
    [InlineData(1536L, "2 KB")]
    [InlineData(1610612736L, "1.5 GB")]
    [InlineData(1L << 60, "1024.0 PB")]
    public void Fmt_prints_whole_units_below_GB_and_one_decimal_from_GB(long bytes, string text)
    {
        Assert.Equal(text, P.Fmt(bytes));
    }
}
