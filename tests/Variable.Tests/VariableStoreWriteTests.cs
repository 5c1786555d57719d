/*
 * Tests for the write paths of VariableStore: Set, SetRaw, MarkQuality and the per-variable write
 * trace. Each test builds a fresh store holding one registered variable, writes to it, and checks
 * the returned WriteVerdict and version against what Get reports afterwards. The tests cover
 * conversion from text and numbers, access rules, forward and inverse scaling formulas, the
 * deadband, binding setters that refuse or throw, and the FaultLog event that reports conversion
 * and formula failures.
 */
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;

namespace Variable.Tests;

public class VariableStoreWriteTests
{
    /// <summary>
    /// Shared origin for tests that do not inspect write sources; the trace test passes its own
    /// origin per write so the sources can be told apart.
    /// </summary>
    private static readonly WriteOrigin Origin = new("test");

    /// <summary>
    /// Each call returns a new store, so no state or version numbers leak between tests.
    /// </summary>
    private static VariableStore StoreWith(VariableDef def, VariableBinding? binding = null)
    {
        var store = new VariableStore();
        store.Register(def, binding);
        return store;
    }

    [Fact]
    public void Set_applies_a_converted_value_with_a_higher_version()
    {
        var store = StoreWith(new VariableDef { Path = "n", Type = VarType.Double });
        var before = store.Get("n")!.Value.Version;

        var result = store.Set("n", "2.5", Origin);

        Assert.Equal(WriteVerdict.Applied, result.Verdict);
        Assert.True(result.Version > before);
        Assert.Equal(2.5, store.Get("n")!.Value.Value);
        Assert.Equal(VarQuality.Good, store.Get("n")!.Value.Quality);
        // A path that was never registered gives NotFound rather than throwing.
        Assert.Equal(WriteVerdict.NotFound, store.Set("missing", 1, Origin).Verdict);
    }

    [Fact]
    public void Set_of_an_equal_number_is_NoChange()
    {
        var store = StoreWith(new VariableDef { Path = "n", Type = VarType.Double });
        var applied = store.Set("n", 5.0, Origin);

        // The int 5 counts as equal to the stored double 5.0, so the version stays at the one
        // returned by the earlier write.
        var again = store.Set("n", 5, Origin);

        Assert.Equal(WriteVerdict.NoChange, again.Verdict);
        Assert.Equal(applied.Version, again.Version);
    }

    [Fact]
    public void A_new_quality_with_the_same_value_is_Applied()
    {
        // The first Set writes the default value again, yet the test expects Applied, so a quality
        // change alone counts as a change even with a deadband set.
        var store = StoreWith(new VariableDef { Path = "n", Type = VarType.Double, DefaultValue = 1.0, Deadband = 0.5 });

        Assert.Equal(WriteVerdict.Applied, store.Set("n", 1.0, Origin).Verdict);
        Assert.Equal(VarQuality.Good, store.Get("n")!.Value.Quality);
        Assert.Equal(WriteVerdict.Applied, store.SetRaw("n", 1.0, VarQuality.Uncertain, Origin).Verdict);
        Assert.Equal(VarQuality.Uncertain, store.Get("n")!.Value.Quality);
    }

    [Fact]
    public void ReadOnly_blocks_Set_but_not_SetRaw()
    {
        var store = StoreWith(new VariableDef { Path = "r", Type = VarType.Int, Access = VarAccess.ReadOnly });

        Assert.Equal(WriteVerdict.ForbiddenByAccess, store.Set("r", 1, Origin).Verdict);
        Assert.Equal(WriteVerdict.Applied, store.SetRaw("r", 1, VarQuality.Uncertain, Origin).Verdict);
        Assert.Equal(VarQuality.Uncertain, store.Get("r")!.Value.Quality);
    }

    [Fact]
    public void Text_that_is_no_number_is_ConvertFailed_and_reported()
    {
        var store = StoreWith(new VariableDef { Path = "n", Type = VarType.Int });
        var faults = new List<string>();
        store.FaultLog += faults.Add;

        // A failed conversion leaves the stored value at 0, the Int default, and raises exactly
        // one FaultLog message.
        Assert.Equal(WriteVerdict.ConvertFailed, store.Set("n", "abc", Origin).Verdict);
        Assert.Equal(0, store.Get("n")!.Value.Value);
        Assert.Single(faults);
    }

    [Fact]
    public void SetRaw_scales_forward_and_drops_changes_below_the_deadband()
    {
        var store = StoreWith(new VariableDef
        {
            Path = "ai", Type = VarType.Double, ScaleForward = "x*0.1", Deadband = 0.5
        });

        // Raw 100 scaled by x*0.1 gives 10.0. Raw 104 gives 10.4, a change of 0.4 below the 0.5
        // deadband, so it is dropped. Raw 105 gives 10.5, a change of exactly 0.5, which is
        // applied.
        Assert.Equal(WriteVerdict.Applied, store.SetRaw("ai", 100, VarQuality.Good, Origin).Verdict);
        Assert.Equal(WriteVerdict.SuppressedDeadband, store.SetRaw("ai", 104, VarQuality.Good, Origin).Verdict);
        Assert.Equal(10.0, (double)store.Get("ai")!.Value.Value!, 9);
        Assert.Equal(WriteVerdict.Applied, store.SetRaw("ai", 105, VarQuality.Good, Origin).Verdict);
        Assert.Equal(10.5, (double)store.Get("ai")!.Value.Value!, 9);
    }

    [Fact]
    public void A_forward_formula_that_does_not_parse_stores_the_raw_value()
    {
        var store = StoreWith(new VariableDef { Path = "ai", Type = VarType.Double, ScaleForward = "x*" });
        var faults = new List<string>();
        store.FaultLog += faults.Add;

        // The forward formula "x*" cannot be parsed, so the raw 7 is stored as 7.0 and one fault
        // is reported.
        store.SetRaw("ai", 7, VarQuality.Good, Origin);

        Assert.Equal(7.0, store.Get("ai")!.Value.Value);
        Assert.Single(faults);
    }

    [Fact]
    public void A_Setter_gets_the_inverse_scaled_value_and_can_refuse_or_fail()
    {
        var seen = new List<object?>();
        var answer = true;
        var store = StoreWith(
            new VariableDef { Path = "ao", Type = VarType.Double, ScaleInverse = "x*10" },
            new VariableBinding { Setter = v => { seen.Add(v); return answer ? true : throw new InvalidOperationException("down"); } });
        var refusing = StoreWith(new VariableDef { Path = "b", Type = VarType.Int },
            new VariableBinding { Setter = _ => false });

        // Set takes the engineering value and the setter gets the inverse-scaled one: 1.5 × 10 =
        // 15 and 2.5 × 10 = 25. The throw on the second write gives SetterFailed and leaves 1.5
        // stored.
        Assert.Equal(WriteVerdict.Applied, store.Set("ao", 1.5, Origin).Verdict);
        answer = false;
        Assert.Equal(WriteVerdict.SetterFailed, store.Set("ao", 2.5, Origin).Verdict);
        // A setter that returns false gives SetterRejected, and the stored value stays at 0.
        Assert.Equal(WriteVerdict.SetterRejected, refusing.Set("b", 3, Origin).Verdict);

        Assert.Equal([15.0, 25.0], seen);
        Assert.Equal(1.5, store.Get("ao")!.Value.Value);
        Assert.Equal(0, refusing.Get("b")!.Value.Value);
    }

    [Fact]
    public void MarkQuality_bumps_the_version_once_per_change()
    {
        var store = StoreWith(new VariableDef { Path = "q", Type = VarType.Int });

        var bad = store.MarkQuality("q", VarQuality.Uncertain, Origin);
        // Marking the same quality a second time is NoChange, so the stored version is still the
        // one from the first mark.
        var same = store.MarkQuality("q", VarQuality.Uncertain, Origin);

        Assert.Equal(WriteVerdict.Applied, bad.Verdict);
        Assert.Equal(WriteVerdict.NoChange, same.Verdict);
        Assert.Equal(bad.Version, store.Get("q")!.Value.Version);
        Assert.Equal(VarQuality.Uncertain, store.Get("q")!.Value.Quality);
    }

    [Fact]
    public void The_trace_keeps_the_last_32_writes_in_order()
    {
        var store = StoreWith(new VariableDef { Path = "t", Type = VarType.Int });
        // Forty writes go in, and only the last 32 (values 9 to 40) stay in the trace, oldest
        // first. The newest entry carries the source "w40", and an unknown path returns an empty
        // trace.
        for (var i = 1; i <= 40; i++)
        {
            store.Set("t", i, new WriteOrigin("w" + i));
        }

        var trace = store.GetTrace("t");

        Assert.Equal(32, trace.Count);
        Assert.Equal(Enumerable.Range(9, 32).Cast<object?>(), trace.Select(t => t.Value));
        Assert.Equal("w40", trace[^1].Source);
        Assert.Empty(store.GetTrace("missing"));
    }
}
