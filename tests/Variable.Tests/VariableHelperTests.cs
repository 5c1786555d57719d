/*
 * Covers three helpers: the scale formula evaluator for arithmetic on x, the value formatter that
 * parses text or keeps a fallback, and the type registry that groups types into categories and
 * treats unknown names as String.
 */
using BRAVANIA.Variable.Evaluation;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Services;

namespace Variable.Tests;

public class VariableHelperTests
{
    [Fact]
    public void Formulas_evaluate_arithmetic_on_x_and_report_what_does_not_parse()
    {
        // With x=16: -(16-4)/16*100 = -(12/16)*100 = -75. Unary minus and trailing spaces are
        // accepted, and the comparison uses 9 decimal digits.
        Assert.Equal(-75.0, ScaleFormulaEvaluator.EvaluateForward("-(x - 4) / 16 * 100 ", 16), 9);
        // The inverse formula is applied as written: 5*0.5 = 2.5.
        Assert.Equal(2.5, ScaleFormulaEvaluator.EvaluateInverse("x*0.5", 5), 9);
        // A blank formula counts as valid.
        Assert.True(ScaleFormulaEvaluator.TryValidate("  ", out _));

        // The cases are a dangling operator, an unclosed parenthesis, two operands with no
        // operator, an unknown variable, and a malformed number.
        foreach (var bad in new[] { "x*", "(x+1", "x y", "y*2", "1.2.3" })
        {
            Assert.False(ScaleFormulaEvaluator.TryValidate(bad, out var error));
            Assert.NotEmpty(error);
            Assert.Throws<FormatException>(() => ScaleFormulaEvaluator.EvaluateForward(bad, 1));
        }
    }

    [Fact]
    public void ParseOrPreserve_converts_or_keeps_the_fallback_and_Format_gives_invariant_text()
    {
        Assert.Equal(1.5m, VariableValueFormatter.ParseOrPreserve(VarType.Decimal, "1.5", 0m));
        // Text that does not parse returns the fallback unchanged.
        Assert.Equal(7, VariableValueFormatter.ParseOrPreserve(VarType.Int, "seven", 7));
        Assert.Equal(true, VariableValueFormatter.ParseOrPreserve(VarType.Bool, "maybe", true));
        Assert.Equal("2.5", VariableValueFormatter.Format(VarType.Double, 2.5));
        // A value that does not match the type is formatted as its own text.
        Assert.Equal("x", VariableValueFormatter.Format(VarType.Int, "x"));
    }

    [Fact]
    public void The_type_registry_has_three_categories_and_falls_back_to_String()
    {
        var registry = new VariableTypeRegistry();

        Assert.Equal(3, registry.GetCategories().Count);
        Assert.Equal([VarType.Int, VarType.Double, VarType.Decimal],
            registry.GetTypeItemsByCategory(registry.ResolveCategoryId("double")).Select(i => i.VarType!.Value));
        // Type names are looked up without regard to case.
        Assert.True(registry.TryGet("BOOL", out var boolType));
        Assert.Equal(VarType.Bool, boolType.VarType);

        Assert.False(registry.TryGet("Blob", out _));
        // An unknown name maps to String and to String's category.
        Assert.Equal(VarType.String, registry.ToVarType("Blob"));
        Assert.Equal(registry.ResolveCategoryId("String"), registry.ResolveCategoryId("Blob"));
        Assert.Equal(new VariableTypeSelection(VariableTypeRegistry.NumericCategoryId, "Int"),
            registry.NormalizeSelection(VariableTypeRegistry.NumericCategoryId, "Blob"));
    }
}
