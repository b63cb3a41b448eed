namespace PelsaLia
{
    /// <summary>
    /// Where the rules of a policy group come from.
    /// </summary>
    public enum RuleSetType
    {
        SNORT_SNAPSHOT,
        CUSTOM
    }
}
