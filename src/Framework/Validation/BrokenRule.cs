namespace Zalsabex.ObjectLounge.Framework.Validation
{
    /// <summary>
    /// A rule whose last run failed: which rule it is and why it failed.
    /// </summary>
    public class BrokenRule
    {
        public BrokenRule(string key, string message)
        {
            Key = key;
            Message = message;
        }

        public string Key { get; private set; }

        public string Message { get; private set; }
    }
}
