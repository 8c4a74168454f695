namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Evaluates a decode field's C# expression on a value; the platform project implements it.
    /// </summary>
    public interface IEval
    {
        object Eval(string expression, string value);
    }
}
