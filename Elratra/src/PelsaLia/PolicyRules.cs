namespace PelsaLia
{
    /// <summary>
    /// The rules of a policy group; PolicyGroup.FromString leaves them unset.
    /// </summary>
    public class PolicyRules
    {
    }
}
