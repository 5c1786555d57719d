using System.Globalization;

namespace BRAVANIA.Variable.Evaluation;

/// <summary>
/// 换算公式求值。公式是关于 x（输入值）的算术表达式：数字（不变区域性）、x、+ - * /、括号与一元负号，
/// 例如 "x*0.1" 或 "(x-4)/16*100"。
/// </summary>
public static class ScaleFormulaEvaluator
{
    /// <summary>Evaluates the forward formula with x = the raw device value. Throws FormatException on a bad formula.</summary>
    public static double EvaluateForward(string formula, double raw) => Evaluate(formula, raw);

    /// <summary>Evaluates the inverse formula with x = the engineering value. Throws FormatException on a bad formula.</summary>
    public static double EvaluateInverse(string formula, double engineering) => Evaluate(formula, engineering);

    /// <summary>A blank formula means no scaling and is valid; otherwise the formula must parse.</summary>
    public static bool TryValidate(string? formula, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(formula))
        {
            return true;
        }

        try
        {
            // Validation evaluates with x = 0. Double division by zero gives infinity or NaN
            // rather than an exception, so "1/x" and "x/0" both pass.
            Evaluate(formula, 0d);
            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static double Evaluate(string formula, double x)
    {
        // A null formula is parsed as empty and fails with "公式不完整".
        var parser = new Parser(formula ?? string.Empty, x);
        var value = parser.ParseExpression();
        // Trailing input is rejected here. For example, "x 2" fails at the '2'.
        parser.ExpectEnd();
        return value;
    }

    /// <summary>Recursive descent: expression = term {(+|-) term}, term = factor {(*|/) factor}.</summary>
    private sealed class Parser(string text, double x)
    {
        private int _position;

        public double ParseExpression()
        {
            var value = ParseTerm();
            while (true)
            {
                // The loop makes the operators left-associative: "10-2-3" is (10-2)-3 = 5.
                // Example: "(x-4)/16*100" with x = 12 gives 8/16*100 = 50.
                if (Accept('+')) value += ParseTerm();
                else if (Accept('-')) value -= ParseTerm();
                else return value;
            }
        }

        public void ExpectEnd()
        {
            SkipBlanks();
            if (_position < text.Length)
            {
                throw Error("多余的字符 '" + text[_position] + "'");
            }
        }

        private double ParseTerm()
        {
            var value = ParseFactor();
            while (true)
            {
                if (Accept('*')) value *= ParseFactor();
                else if (Accept('/')) value /= ParseFactor();
                else return value;
            }
        }

        private double ParseFactor()
        {
            // Unary minus recurses, so "--x" is x. It binds tighter than * and /, so "-x*2" is
            // (-x)*2.
            if (Accept('-'))
            {
                return -ParseFactor();
            }

            if (Accept('('))
            {
                var value = ParseExpression();
                if (!Accept(')'))
                {
                    throw Error("缺少右括号");
                }

                return value;
            }

            if (Accept('x') || Accept('X'))
            {
                return x;
            }

            var start = _position;
            // Only digits and dots are collected, with no sign or exponent. ".5" and "5." both
            // parse. "1.2.3" fails as an invalid number. "1e3" reads 1 and then fails at the 'e'.
            while (_position < text.Length && (char.IsAsciiDigit(text[_position]) || text[_position] == '.'))
            {
                _position++;
            }

            if (start < _position &&
                double.TryParse(text.AsSpan(start, _position - start), NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var number))
            {
                return number;
            }

            if (start < _position)
            {
                throw Error("无效的数字 '" + text[start.._position] + "'");
            }

            throw Error(_position < text.Length ? "无法识别 '" + text[_position] + "'" : "公式不完整");
        }

        private bool Accept(char expected)
        {
            SkipBlanks();
            if (_position < text.Length && text[_position] == expected)
            {
                _position++;
                return true;
            }

            return false;
        }

        private void SkipBlanks()
        {
            while (_position < text.Length && char.IsWhiteSpace(text[_position]))
            {
                _position++;
            }
        }

        private FormatException Error(string reason)
        {
            // The position is 1-based. Running past the end reports the length plus one, so "x*"
            // reports position 3.
            return new FormatException($"公式 \"{text}\" 在位置 {_position + 1}: {reason}");
        }
    }
}
