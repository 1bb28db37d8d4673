namespace Zalsabex.ObjectLounge.Framework.Validation
{
    /// <summary>
    /// What a validation method returns: its state and, for a failure, why it failed.
    /// </summary>
    public class ValidationResult
    {
        public ValidationResult(ValidationResultStates state, string message = null)
        {
            State = state;
            Message = message;
        }

        public ValidationResultStates State { get; private set; }

        public string Message { get; private set; }
    }
}
