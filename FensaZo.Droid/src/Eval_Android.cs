using DynamicExpresso;
using FensaZo.Shared.BL;

[assembly: Xamarin.Forms.Dependency(typeof(FensaZo.Droid.Eval_Android))]

namespace FensaZo.Droid
{
    /// <summary>
    /// Evaluates the C# expressions of the decode fields, with the
    /// scanned field text as the string variable <c>value</c>.
    /// </summary>
    public class Eval_Android : IEval
    {
        public Eval_Android()
        {
        }

        public object Eval(string expression, string value)
        {
            var interpreter = new Interpreter();
            interpreter.SetVariable("value", value, typeof(string));

            return interpreter.Eval(expression);
        }
    }
}
